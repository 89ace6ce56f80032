// Part of the stand-ins for the servers the library talks to (stubs/): not product code.
using System;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace RemoteSupport.Stubs
{
    /// <summary>
    /// A certificate for localhost, issued by a certificate authority made at start and added to
    /// the current user's trusted roots, so that clients check it as strictly as any other.
    /// </summary>
    public static class LocalCertificate
    {
        private const string AuthorityName = "CN=Remote support stand-in authority";

        public static X509Certificate2 CreateForLocalhost()
        {
            var now = DateTimeOffset.UtcNow;
            using var authorityKey = RSA.Create(2048);
            var authorityRequest = new CertificateRequest(AuthorityName, authorityKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            authorityRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            authorityRequest.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
            authorityRequest.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(authorityRequest.PublicKey, false));
            using var authority = authorityRequest.CreateSelfSigned(now.AddDays(-1), now.AddDays(2));
            Trust(authority);

            using var key = RSA.Create(2048);
            var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
            request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
            request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
            var alternativeNames = new SubjectAlternativeNameBuilder();
            alternativeNames.AddDnsName("localhost");
            alternativeNames.AddIpAddress(IPAddress.Loopback);
            request.CertificateExtensions.Add(alternativeNames.Build());
            request.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(authority, true, false));
            using var certificate = request.Create(authority, now.AddDays(-1), now.AddDays(1), RandomNumberGenerator.GetBytes(16));
            using var withKey = certificate.CopyWithPrivateKey(key);
            return X509CertificateLoader.LoadPkcs12(withKey.Export(X509ContentType.Pkcs12), null);
        }

        private static void Trust(X509Certificate2 authority)
        {
            using var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            foreach (var old in store.Certificates.Find(X509FindType.FindBySubjectDistinguishedName, AuthorityName, false))
            {
                if (old.NotAfter < DateTime.Now)
                {
                    store.Remove(old);
                }
            }

            store.Add(X509CertificateLoader.LoadCertificate(authority.Export(X509ContentType.Cert)));
        }
    }
}
