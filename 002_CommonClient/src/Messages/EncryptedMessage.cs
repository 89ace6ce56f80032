/*
 * Wraps another message in AES-encrypted form. The second constructor serializes the inner message
 * with GetRawMessage, encrypts it and keeps the plain length in DataLength. GetRawMessage and
 * GetMessage move that length, the ciphertext length and the ciphertext at fixed offsets 6, 10 and
 * 14. On the receiving side TryDecryptMessage decrypts with a key and hands the plain bytes to
 * TryParseDirectMessage, so only the types listed there can come out.
 */
using System;
using Common.Client.Helpers;

namespace Common.Client.Messages
{
    public class EncryptedMessage : GenericMessage
    {
        public int DataLength { get; private set; }
        public int EncryptedDataLength { get; private set; }
        public byte[] EncryptedData { get; private set; }

        public EncryptedMessage(int dataLength, byte[] encryptedData)
        {
            DataLength = dataLength;
            EncryptedData = encryptedData;
            EncryptedDataLength = encryptedData.Length;
        }

        public EncryptedMessage(GenericMessage message)
        {
            // An already encrypted message is copied field by field instead of being encrypted a
            // second time. Its Type must come from an EncryptedMessage for the cast to hold.
            if (MessageType.Encrypted.Equals(message.Type))
            {
                var encryptedMessage = (EncryptedMessage)message;

                this.EncryptedData = encryptedMessage.EncryptedData;
                this.EncryptedDataLength = encryptedMessage.EncryptedDataLength;
                this.DataLength = encryptedMessage.DataLength;
            }
            else
            {
                var rawMessage = message.GetRawMessage();
                this.EncryptedData = SecretHelper.AESEncryption.Encrypt(rawMessage);
                this.EncryptedDataLength = this.EncryptedData.Length;
                // DataLength records the unencrypted size, which Decrypt receives back in
                // TryDecryptMessage.
                this.DataLength = rawMessage.Length;
            }
        }

        public override MessageType Type
        {
            get { return MessageType.Encrypted; }
        }

        public override byte[] GetRawMessage()
        {
            var length = 6 + // Common header (2 -> opcode + 4 -> length)
                         4 + // DataLength
                         4 + // EncryptedLength
                         EncryptedDataLength; // Encrypted Message

            var message = new byte[length];

            // Opcode
            message[0] = 0;
            message[1] = (byte)MessageType.Encrypted;

            // Length
            System.Buffer.BlockCopy(BitConverter.GetBytes(length), 0, message, 2, 4);

            // Data length
            System.Buffer.BlockCopy(BitConverter.GetBytes(DataLength), 0, message, 6, 4);

            // Encrypted data length
            System.Buffer.BlockCopy(BitConverter.GetBytes(EncryptedDataLength), 0, message, 10, 4);

            // Encrypted data
            System.Buffer.BlockCopy(EncryptedData, 0, message, 14, EncryptedDataLength);

            return message;
        }

        public static int GetDataLength(byte[] message)
        {
            return BitConverter.ToInt32(message, 6);
        }

        public static int GetEncryptedDataLength(byte[] message)
        {
            return BitConverter.ToInt32(message, 10);
        }

        public static GenericMessage GetMessage(byte[] message)
        {
            var dataLength = GetDataLength(message);

            var encryptedDataLength = GetEncryptedDataLength(message);
            // Rejects a negative ciphertext length or one longer than what follows the 14-byte
            // prefix. DataLength is not checked here and goes straight to Decrypt.
            if (encryptedDataLength < 0 || encryptedDataLength > message.Length - 14)
                throw new ArgumentException("encryptedDataLength");

            var encryptedData = new byte[encryptedDataLength];
            Buffer.BlockCopy(message, 14, encryptedData, 0, encryptedDataLength);

            return new EncryptedMessage(dataLength, encryptedData);
        }

        public bool TryDecryptMessage(string encryptionKey, out GenericMessage decryptedMessage)
        {
            decryptedMessage = null;

            // Here we need to decrypt into a byte array and get the message from this byte array as we don't have the use of the stream to
            // properly read the message.
            var decryptedData = SecretHelper.AESEncryption.Decrypt(EncryptedData, DataLength, encryptionKey);
            // A null result from Decrypt reports failure without any attempt to parse, and
            // decryptedMessage stays null.
            if (decryptedData == null)
                return false;

            // The decrypted bytes are a full raw message, header included, so they parse like a
            // frame just read from the wire.
            return GenericMessage.TryParseDirectMessage(decryptedData, out decryptedMessage);
        }
    }
}
