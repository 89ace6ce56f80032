using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Common.Client.Helpers
{
    public static class SecretHelper
    {
        /// <summary>
        /// SHA-256 of data as 64 lower-case hexadecimal characters.
        /// </summary>
        public static string ComputeSha256Hash(byte[] data)
        {
            return Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();
        }

        /// <summary>
        /// AES-256-CBC with a random IV written before the cipher text.
        /// </summary>
        private static byte[] Encrypt(byte[] key, byte[] data)
        {
            using (var aes = Aes.Create())
            {
                aes.Key = key;
                aes.GenerateIV();
                using (var output = new MemoryStream())
                {
                    output.Write(aes.IV, 0, aes.IV.Length);
                    var cipherText = aes.EncryptCbc(data, aes.IV);
                    output.Write(cipherText, 0, cipherText.Length);
                    return output.ToArray();
                }
            }
        }

        /// <summary>
        /// Null when the data is too short or the key does not decrypt it.
        /// </summary>
        private static byte[] Decrypt(byte[] key, byte[] encryptedData)
        {
            if (encryptedData == null || encryptedData.Length <= 16)
            {
                return null;
            }

            try
            {
                using (var aes = Aes.Create())
                {
                    aes.Key = key;
                    return aes.DecryptCbc(encryptedData.AsSpan(16), encryptedData.AsSpan(0, 16));
                }
            }
            catch (CryptographicException)
            {
                return null;
            }
        }

        /// <summary>
        /// Encryption of the direct connection: each process encrypts with its own key, which its
        /// peers receive in its PeerInfoMessage.
        /// </summary>
        public static class AESEncryption
        {
            private static readonly byte[] Key = RandomNumberGenerator.GetBytes(32);

            /// <summary>
            /// This process's key as 64 hexadecimal characters.
            /// </summary>
            public static string GetEncryptionKey()
            {
                return Convert.ToHexString(Key);
            }

            public static byte[] Encrypt(byte[] data)
            {
                return SecretHelper.Encrypt(Key, data);
            }

            /// <summary>
            /// The plain data, or null when key is not a 64-character hexadecimal key, does not
            /// decrypt the data, or gives other than dataLength bytes.
            /// </summary>
            public static byte[] Decrypt(byte[] encryptedData, int dataLength, string key)
            {
                byte[] keyBytes;
                try
                {
                    keyBytes = Convert.FromHexString(key ?? string.Empty);
                }
                catch (FormatException)
                {
                    return null;
                }

                if (keyBytes.Length != 32)
                {
                    return null;
                }

                var data = SecretHelper.Decrypt(keyBytes, encryptedData);
                return data != null && data.Length == dataLength ? data : null;
            }
        }

        /// <summary>
        /// Passwords stored in the settings, encrypted with a key derived from the machine id.
        /// </summary>
        public static class UnattendedPassword
        {
            private static byte[] GetKey(string machineId)
            {
                return SHA256.HashData(Encoding.UTF8.GetBytes(machineId ?? string.Empty));
            }

            public static string EncryptString(string machineId, string text)
            {
                return Convert.ToBase64String(SecretHelper.Encrypt(GetKey(machineId), Encoding.UTF8.GetBytes(text ?? string.Empty)));
            }

            /// <summary>
            /// Empty when the text is not base64 or was encrypted for another machine id.
            /// </summary>
            public static string DecryptString(string machineId, string text)
            {
                try
                {
                    var data = SecretHelper.Decrypt(GetKey(machineId), Convert.FromBase64String(text));
                    return data == null ? string.Empty : Encoding.UTF8.GetString(data);
                }
                catch (FormatException)
                {
                    return string.Empty;
                }
            }
        }
    }
}
