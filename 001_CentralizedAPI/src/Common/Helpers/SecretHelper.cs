using System;
using System.Security.Cryptography;
using System.Text;

namespace Common.Helpers
{
    /// <summary>
    /// Checks the two signatures of a self-hosted configuration, which is its licence. Both are
    /// RSA SHA-256 signatures, in base64, made by the licensing system with its private key, so
    /// only that system's public key verifies them. That key is not part of this repository: until
    /// it is set here, nothing verifies and every configuration is refused.
    /// </summary>
    public static class SecretHelper
    {
        /// <summary>
        /// PEM text of the licensing system's public key.
        /// </summary>
        private const string LicensingPublicKeyPem = "";

        public static bool VerifyInternalSignature(string data, string signature)
        {
            return Verify(Encoding.UTF8.GetBytes(data), signature);
        }

        public static bool VerifyExternalSignature(byte[] data, string signature)
        {
            return Verify(data, signature);
        }

        private static bool Verify(byte[] data, string signature)
        {
            if (string.IsNullOrEmpty(LicensingPublicKeyPem) || string.IsNullOrEmpty(signature))
            {
                return false;
            }

            try
            {
                using (var rsa = RSA.Create())
                {
                    rsa.ImportFromPem(LicensingPublicKeyPem);
                    return rsa.VerifyData(data, Convert.FromBase64String(signature), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                }
            }
            catch (Exception e) when (e is FormatException || e is CryptographicException || e is ArgumentException)
            {
                return false;
            }
        }
    }
}
