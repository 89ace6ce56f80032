/*
 * Tests Product's static values. DownloadUrl is built from Api.Hostname and Product.OSName. Under
 * the default name the link only has to start with the client path and end in -windows, while a
 * changed name gives exactly client/ plus the system. CurrentVersion is read from a version file
 * beside the test binaries. Product and Api are global, so their values are saved and put back.
 */
using System;
using System.IO;
using Common.Client;
using Xunit;

namespace CommonClient.Tests.Jobs
{
    [Collection("servers")]
    public class ProductTests
    {
        [Fact]
        public void DownloadLinkDependsOnSystemAndBranding()
        {
            var name = Product.Name;
            var system = Product.OSName;
            var hostname = Api.Hostname;
            // The test expects to run on Windows.
            Assert.Equal(OperatingSystemName.Windows, system);
            try
            {
                Api.Hostname = "api.test";
                Product.OSName = OperatingSystemName.Windows;
                Assert.False(Product.IsRebranded);
                Assert.StartsWith("https://api.test/client/", Product.DownloadUrl);
                Assert.EndsWith("-windows", Product.DownloadUrl);

                Product.Name = "Acme Support";
                // Any name other than the default counts as rebranded.
                Assert.True(Product.IsRebranded);
                Assert.Equal("https://api.test/client/windows", Product.DownloadUrl);

                Product.OSName = OperatingSystemName.MacOs;
                Assert.Equal("https://api.test/client/macos", Product.DownloadUrl);

                Product.OSName = OperatingSystemName.Android;
                // Android has no download link, and asking for one throws.
                Assert.Throws<PlatformNotSupportedException>(() => Product.DownloadUrl);
            }
            finally
            {
                Product.Name = name;
                Product.OSName = system;
                Api.Hostname = hostname;
            }
        }

        [Fact]
        public void CurrentVersionIsReadFromTheVersionFile()
        {
            var path = Path.Combine(AppContext.BaseDirectory, "RemoteSupport-version.txt");
            File.WriteAllText(path, "2.5.1.0\r\n");
            Assert.Equal("2.5.1.0", Product.CurrentVersion);
            File.Delete(path);
            Assert.Equal("0.0.0.0", Product.CurrentVersion);
        }
    }
}
