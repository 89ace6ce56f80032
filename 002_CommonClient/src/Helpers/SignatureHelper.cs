using System;
using System.Security.Cryptography;
using System.Text;
using Common.Client.Settings;

namespace Common.Client.Helpers
{
    public static class SignatureHelper
    {
        /// <summary>
        /// Signs a request for the central API: base64 of the HMAC-SHA256, keyed with the stored
        /// signature key, of "METHOD\nURI\nTIMESTAMP\nBODY". The timestamp is the current UTC time
        /// in ticks, corrected by the server clock offset. False, with no signature, when no key is
        /// stored.
        /// </summary>
        public static bool TryGenerateSignature(string method, string uri, out string signature, out string timestamp, string body = null)
        {
            signature = null;
            timestamp = DateTime.UtcNow.AddMilliseconds(NetworkTimeHelper.TimeOffsetInMs).Ticks.ToString();

            var key = GlobalSettings.SignatureKey;
            if (string.IsNullOrEmpty(key))
            {
                return false;
            }

            var content = string.Join("\n", method, uri, timestamp, body ?? string.Empty);
            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(key)))
            {
                signature = Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(content)));
            }

            return true;
        }
    }
}
