using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace Common.Client.Helpers
{
    public static class CertificateUtils
    {
        /// <summary>
        /// Accepts the relay's certificate only when it has no policy error.
        /// </summary>
        public static bool App_CertificateValidation(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            return sslPolicyErrors == SslPolicyErrors.None;
        }
    }
}
