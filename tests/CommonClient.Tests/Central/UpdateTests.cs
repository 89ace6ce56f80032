/*
 * Checks update detection against versions served by the fake API, with the local version read
 * from a file next to the test binaries. The OS name is switched, since Windows and Android answer
 * the required-update check differently here.
 */
using System;
using System.IO;
using Common.Client;
using Xunit;

namespace CommonClient.Tests.Central
{
    [Collection("servers")]
    public class UpdateTests
    {
        private readonly Servers servers;

        public UpdateTests(Servers servers)
        {
            this.servers = servers;
        }

        [Fact]
        public void UpdateIsNeededWhenANewerVersionIsServed()
        {
            var versionFile = Path.Combine(AppContext.BaseDirectory, "RemoteSupport-version.txt");
            var system = Product.OSName;
            File.WriteAllText(versionFile, "1.2.0.0");
            try
            {
                Product.OSName = OperatingSystemName.Windows;
                servers.Api.LatestVersion = "1.10.0.0";
                Assert.True(Product.IsUpdateNeeded(out var latest));
                Assert.Equal("1.10.0.0", latest);
                servers.Api.LatestVersion = "1.2.0.0";
                Assert.False(Product.IsUpdateNeeded(out _));
                servers.Api.MinimumVersion = "1.5.0.0";
                // With the same minimum above the local version, Windows reports no required
                // update and Android does.
                Assert.False(Product.IsUpdateRequired(out _));

                Product.OSName = OperatingSystemName.Android;
                Assert.True(Product.IsUpdateRequired(out var minimum));
                Assert.Equal("1.5.0.0", minimum);
                servers.Api.MinimumVersion = "1.0.0.0";
                Assert.False(Product.IsUpdateRequired(out _));
            }
            finally
            {
                // The OS name and the version file are restored, as Product keeps the OS in a
                // static property that later tests read.
                Product.OSName = system;
                File.Delete(versionFile);
            }
        }
    }
}
