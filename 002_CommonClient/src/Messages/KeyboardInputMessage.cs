/*
 * Carries one keystroke: modifier flags, a key code, caps-lock state, the typed text, the sender's
 * operating system and a Command flag. GetRawMessage and GetMessage use the same fixed offsets.
 * The text of n bytes at offset 16 pushes the last two bytes to 16+n and 17+n, so the two methods
 * must change together.
 */
using System;

namespace Common.Client.Messages
{
    public class KeyboardInputMessage : GenericMessage
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger("KeyboardInputMessage");

        public int KeyCode { get; private set; }
        public bool Shift { get; private set; }
        public bool Control { get; private set; }
        public bool Alt { get; private set; }
        public bool Command { get; private set; }
        public string Input { get; private set; }
        public bool IsCapsLocked { get; private set; }
        public OperatingSystemName OperatingSystem { get; private set; }

        /// <summary>
        /// Used by GetMessage, which fills the private setters through an object initializer.
        /// </summary>
        public KeyboardInputMessage()
        {
        }

        public KeyboardInputMessage(int keyCode, bool shift, bool control, bool alt, bool command,
            int keyValue, bool isCapsLock, string input, OperatingSystemName operatingSystem = OperatingSystemName.Windows)
        {
            KeyCode = keyCode;
            Shift = shift;
            Control = control;
            Alt = alt;
            Input = input;
            IsCapsLocked = isCapsLock;
            OperatingSystem = operatingSystem;
            Command = command;
        }

        public override MessageType Type { get { return MessageType.KeyboardInput; } }

        public override byte[] GetRawMessage()
        {
            // Input must not be null, because Encoding.GetBytes throws on null.
            var inputBytes = System.Text.Encoding.UTF8.GetBytes(Input);
            var inputLength = inputBytes.Length;
            // The fixed part is 18 bytes: 6 header, 3 flags, 2 length, 4 key code, 1 caps lock, 1
            // OS and 1 Command. For example, Input "a" (1 byte) gives 19.
            var length = 6 + 1 + 1 + 1 + 2 + 4 + 1 + inputLength + 1 + 1;
            var message = new byte[length];

            // Opcode
            message[0] = 0;
            message[1] = (byte)MessageType.KeyboardInput;

            // Length
            Buffer.BlockCopy(BitConverter.GetBytes(length), 0, message, 2, 4);

            // Shift
            message[6] = (byte)(Shift ? 1 : 0);

            // Control
            message[7] = (byte)(Control ? 1 : 0);

            // Alt
            message[8] = (byte)(Alt ? 1 : 0);

            // Input length
            message[9] = (byte)(inputLength / 256);
            // Big-endian byte count of Input, so it allows up to 65535 UTF-8 bytes; the count is
            // of bytes, not characters.
            message[10] = (byte)(inputLength % 256);

            // Key code
            Buffer.BlockCopy(BitConverter.GetBytes(KeyCode), 0, message, 11, 4);



            // IsCapsLocked
            message[15] = (byte)(IsCapsLocked ? 1 : 0);

            // input
            System.Buffer.BlockCopy(inputBytes, 0, message, 16, inputLength);

            // OperatingSystem
            message[16 + inputLength] = (byte)OperatingSystem;

            message[16 + inputLength + 1] = (byte)(Command ? 1 : 0);

            return message;
        }

        public static GenericMessage GetMessage(byte[] message)
        {
            // The offsets below are sums of the field sizes before them: 6+1+1+1+2 = 11 for the
            // key code, and that plus 4+1 = 16 for the text.
            var inputLength = (message[9] * 256) + message[10];

            // A flag decodes as true only for byte value 1, and any other value reads as false.
            return new KeyboardInputMessage()
            {
                Shift = (message[6] == 1),
                Control = (message[7] == 1),
                Alt = (message[8] == 1),
                IsCapsLocked = message[15] == 1,
                KeyCode = BitConverter.ToInt32(message, CommonHeaderLength + 1 + 1 + 1 + 2),
                Input = System.Text.Encoding.UTF8.GetString(message, 6 + 1 + 1 + 1 + 2 + 4 + 1, inputLength),
                OperatingSystem = (OperatingSystemName)message[16 + inputLength],
                Command = (message[16 + inputLength + 1] == 1)
            };
        }
    }
}
