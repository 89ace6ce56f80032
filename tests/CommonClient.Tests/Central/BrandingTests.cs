/*
 * Checks branding: a customization with a logo and display settings is stored through UserClient,
 * read back, and turned into a download URL for a custom client. ExeCustomPayload then writes a
 * branded file whose blob points at the test API, reads that blob back through ExtractPayload and
 * GetExistingBlobInfos, and writes a copy carrying another blob. The second test lists inputs that
 * AppendBlobToFile refuses.
 */
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using CentralizedAPI.Requests;
using Common.Client;
using Common.Client.Helpers;
using Common.Client.Models;
using Common.Models;
using Newtonsoft.Json;
using RemoteSupport.Stubs;
using Xunit;

namespace CommonClient.Tests.Central
{
    [Collection("servers")]
    public class BrandingTests
    {
        private readonly Servers servers;

        public BrandingTests(Servers servers)
        {
            this.servers = servers;
        }

        [Fact]
        public async Task BrandedClientCarriesItsCustomization()
        {
            await Servers.SignInNewUser("ivan");
            // The logo goes up base64-encoded; the same bytes must come back from the logo URL.
            var logo = new byte[] { 0x89, 0x50, 0x4E, 0x47, 1, 2, 3 };
            var request = new CreateCustomizationRequest
            {
                LogoContent = Convert.ToBase64String(logo),
                LogoExtension = ".png",
                CustomizationInfo = new CustomizationInfo { Name = "Acme Support", Subtitle = "Help desk", ColorR = 10, IsColorConfigured = true, PasswordLength = 6 }
            };

            var id = await UserClient.CreateCustomization(request);
            var info = await UserClient.GetCustomizationInfos(id);
            // LogoUrl is built from the customization id and the extension given in the request.
            Assert.Equal(("Acme Support", 6, $"customization/{id}/logo.png"), (info.Name, info.PasswordLength, info.LogoUrl));
            Assert.Equal(logo, await UserClient.GetCustomizedLogo(info.LogoUrl));
            // Both an empty and an unknown id give null rather than an error.
            Assert.Null(await UserClient.GetCustomizationInfos(Guid.Empty));
            Assert.Null(await UserClient.GetCustomizationInfos(Guid.NewGuid()));

            // The hostname is URL-encoded, so its colon becomes %3a, and the space in the product
            // name becomes a plus.
            Assert.Equal($"{Api.BaseUrl}/client/windows/custom?apihostname={servers.Api.Hostname.Replace(":", "%3a")}&productname=Acme+Support&customizationid={id}",
                UserClient.GetCustomClientUrl(OperatingSystemName.Windows, "Acme Support", servers.Api.Hostname, id));
            Assert.Null(await UserClient.GetCustomClient(OperatingSystemName.Windows, "Acme Support", servers.Api.Hostname, Guid.NewGuid()));

            var branded = Path.Combine(Environment.CurrentDirectory, "original.bin");
            // Generate writes the branded file to the given path and returns the custom download
            // address through accessUrl.
            Assert.True(ExeCustomPayload.Generate(OperatingSystemName.Windows, branded, request, out var accessUrl, servers.Api.Hostname));
            Assert.Contains("/client/windows/custom?", accessUrl);
            try
            {
                // ExtractPayload takes no path; afterwards the blob carries the test API host and
                // a non-empty customization id, and the customization folder holds the info as
                // JSON.
                ExeCustomPayload.ExtractPayload();
                var blob = ExeCustomPayload.GetExistingBlobInfos();
                Assert.Equal(servers.Api.Hostname, blob.ApiHostname);
                Assert.NotEqual(Guid.Empty, blob.CustomizationId);
                var stored = JsonConvert.DeserializeObject<CustomizationInfo>(File.ReadAllText(Path.Combine("customization", "CustomInfos.json")));
                Assert.Equal("Acme Support", stored.Name);

                var rebranded = branded + ".copy";
                var other = new BlobInfos { CustomizationId = id, ApiHostname = "api.test" };
                Assert.True(ExeCustomPayload.AppendBlobToFile(branded, rebranded, other));
                Assert.Contains(JsonConvert.SerializeObject(other), Encoding.ASCII.GetString(File.ReadAllBytes(rebranded)));
                // The copy written with the new blob has the same length as the branded file it
                // was made from.
                Assert.Equal(new FileInfo(branded).Length, new FileInfo(rebranded).Length);
                File.Delete(rebranded);
            }
            finally
            {
                // The branded file and the extracted folder live in the working directory, so they
                // are removed even when an assert fails.
                File.Delete(branded);
                Directory.Delete("customization", true);
            }
        }

        [Fact]
        public void BlobNeedsACertificateTableAtTheEndOfAPortableExecutable()
        {
            var folder = Directory.CreateTempSubdirectory().FullName;
            var blob = new BlobInfos { CustomizationId = Guid.NewGuid() };
            var notExecutable = Path.Combine(folder, "readme.txt");
            File.WriteAllText(notExecutable, "no header here");
            // A refused input produces no output file.
            Assert.False(ExeCustomPayload.AppendBlobToFile(notExecutable, notExecutable + ".out", blob));
            Assert.False(File.Exists(notExecutable + ".out"));

            var client = ApiStub.CreateBaseClient();
            var trailing = Path.Combine(folder, "trailing.exe");
            File.WriteAllBytes(trailing, client);
            // Bytes added after the stub client make the file refused, because the certificate
            // table no longer ends it.
            File.AppendAllText(trailing, "data after the certificate table");
            Assert.False(ExeCustomPayload.AppendBlobToFile(trailing, trailing + ".out", blob));

            // A missing input file gives false rather than an exception.
            Assert.False(ExeCustomPayload.AppendBlobToFile(Path.Combine(folder, "missing.exe"), trailing + ".out", blob));
        }
    }
}
