/*
 * Sends a command byte, optionally with a key code and UTF-8 input text. The short form is 7
 * bytes: the header, then the command at offset 6. When Key is set, the long form adds a 4-byte
 * key code at 7–10 and the text from 11 to the end. GetMessage tells the two forms apart by total
 * length alone, because the text carries no length prefix.
 */
using System;
using System.Text;

namespace Common.Client.Messages
{
    public class SendCommandMessage : GenericMessage
    {
        public CommandName Command { get; private set; }
        public WindowsKeys? Key { get; private set; }
        public string Input { get; private set; }

        /// <summary>
        /// Leaves Key null and Input null, which selects the 7-byte form.
        /// </summary>
        public SendCommandMessage(CommandName command)
        {
            Command = command;
        }

        public SendCommandMessage(CommandName command, WindowsKeys key, string input)
        {
            Command = command;
            Key = key;
            Input = input;
        }

        public override MessageType Type => MessageType.SendCommand;

        public override byte[] GetRawMessage()
        {
            int rawMessageLength = 4 + 2 + 1;
            byte[] inputBytes = null;
            // Input is encoded only when Key has a value, so the short form never touches Input.
            if (Key != null && Key.HasValue)
            {
                inputBytes = Encoding.UTF8.GetBytes(Input);
                rawMessageLength += 4 + inputBytes.Length;
            }
            var rawMessage = new byte[rawMessageLength];
            rawMessage[1] = (byte)MessageType.SendCommand;
            Buffer.BlockCopy(BitConverter.GetBytes(rawMessageLength), 0, rawMessage, 2, 4);
            // The command is stored as one byte.
            rawMessage[6] = (byte)Command;
            if (Key != null && Key.HasValue)
            {
                Buffer.BlockCopy(BitConverter.GetBytes((int)Key.Value), 0, rawMessage, 6 + 1, 4);
                Buffer.BlockCopy(inputBytes, 0, rawMessage, 6 + 1 + 4, inputBytes.Length);
            }
            return rawMessage;
        }

        public static GenericMessage GetMessage(byte[] message)
        {
            var command = (CommandName)message[6];
            // Any message longer than 7 bytes is taken as the long form. The text then runs to the
            // end of the array, so a 16-byte message yields 5 bytes of input.
            if (message.Length > 2 + 4 + 1)
            {
                var key = (WindowsKeys)BitConverter.ToInt32(message, 6 + 1);
                var input = Encoding.UTF8.GetString(message, 6 + 1 + 4, message.Length - (6 + 1 + 4));
                return new SendCommandMessage(command, key, input);
            }
            else
            {
                return new SendCommandMessage(command);
            }
        }
    }
}
