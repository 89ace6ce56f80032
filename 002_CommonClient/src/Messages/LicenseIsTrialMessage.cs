/*
 * Sends a trial license's remaining day count as a fixed 10-byte frame: the common header followed
 * by the count as a four-byte integer at offset 6, which GetMessage reads back from the same
 * offset.
 */
using System;

namespace Common.Client.Messages
{
    public class LicenseIsTrialMessage : GenericMessage
    {
        public int TrialDaysLeft { get; private set; }

        public LicenseIsTrialMessage(int trialDaysLeft)
        {
            TrialDaysLeft = trialDaysLeft;   
        }

        public override MessageType Type { get { return MessageType.LicenseIsTrial; } }

        public override byte[] GetRawMessage()
        {
            var length = 6 + 4;
            var message = new byte[length];

            // Opcode
            message[0] = 0;
            message[1] = (byte)MessageType.LicenseIsTrial;
            
            // Length
            Buffer.BlockCopy(BitConverter.GetBytes(length), 0, message, 2, 4);

            // Trial days left
            Buffer.BlockCopy(BitConverter.GetBytes(TrialDaysLeft), 0, message, 6, 4);
            
            return message;
        }
        
        public static GenericMessage GetMessage(byte[] message)
        {
            // BitConverter reads in the machine's byte order, matching how GetRawMessage wrote the
            // value with GetBytes.
            return new LicenseIsTrialMessage(BitConverter.ToInt32(message, 6));
        }
    }
}
