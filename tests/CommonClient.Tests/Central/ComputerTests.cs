/*
 * Checks how this machine is set up on the API: InitializeComputerAndUserInfo creates a machine
 * id, fetches user and computer info and applies video settings, and a signed-in user then claims
 * the computer and updates its relay, unattended, Wake-on-LAN and address data. The second test
 * checks the public address, the server clock and the offset NetworkTimeHelper derives from it.
 */
using System;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using CentralizedAPI.Responses;
using Common.Client;
using Common.Client.Helpers;
using Common.Client.Settings;
using Xunit;

namespace CommonClient.Tests.Central
{
    [Collection("servers")]
    public class ComputerTests
    {
        private readonly Servers servers;

        public ComputerTests(Servers servers)
        {
            this.servers = servers;
        }

        [Fact]
        public async Task ThisComputerGetsItsIdRelayAndSettings()
        {
            // Clearing the machine id, the session and the cached computer info makes the
            // initialization below start as on a first run.
            GlobalSettings.MachineId = string.Empty;
            Servers.ForgetSession();
            UserClient.currentComputerInfo = null;

            UserClient.InitializeComputerAndUserInfo("fingerprint-hash", 1920, 1080);
            // The generated machine id is 64 upper-case letters or digits.
            Assert.Matches("^[A-Z0-9]{64}$", GlobalSettings.MachineId);
            Assert.True(UserClient.WaitForUserInfo(10));
            Assert.True(UserClient.WaitForCurrentComputerInfo(10));
            Session.TestHost.WaitUntil(() => UserClient.currentComputerInfo != null);
            var computer = UserClient.currentComputerInfo;
            Assert.Matches("^[0-9]{9}$", computer.RemoteSupportId);
            // The computer is told about the test relay under the name "localhost".
            Assert.Equal(servers.Relay.Port, computer.NearestRelays["localhost"]);
            // The width passed to initialization becomes the video target width.
            Assert.Equal(1920, VideoSettings.TargetWidth);

            var userName = await Servers.SignInNewUser("frank");
            Assert.True(await UserClient.ClaimCurrentComputerAsync());
            // Claiming sets the display name to the user name followed by the remote support id in
            // parentheses.
            Assert.Equal($"frank ({computer.RemoteSupportId})", UserClient.DisplayName);

            var relay = await UserClient.GetComputerRelayAsync(computer.RemoteSupportId);
            Assert.Equal(("localhost", servers.Relay.Port), (relay.Hostname, relay.Port));
            // An unknown remote support id yields no relay.
            Assert.Null(await UserClient.GetComputerRelayAsync("000000000"));

            // The computer is put in the address book first, so GetUserComputerAsync below can
            // return it with the flags these calls set.
            await UserClient.AddOrEditUserComputerAsync(new UserComputerResponse { RemoteSupportId = computer.RemoteSupportId, Name = "Mine" });
            Assert.True(await UserClient.NotifyUnattendedEnabledAsync(computer.RemoteSupportId, true));
            Assert.False(await UserClient.NotifyUnattendedEnabledAsync("000000000", true));
            Assert.True(await UserClient.UpdateCurrentComputerWolEnabledAsync(false));
            Assert.NotNull(await UserClient.UpdateCurrentComputerAddressesAsync());

            var saved = await UserClient.GetUserComputerAsync(computer.RemoteSupportId);
            Assert.True(saved.IsUnattendedEnabled);
            Assert.False(saved.IsWakeOnLanEnabled);
            // MAC addresses are stored joined by semicolons, each as six upper-case hex pairs
            // separated by colons.
            Assert.Equal(string.Join(";", WakeOnLanHelper.GetMacAddresses()), saved.LastMacAddresses);
            Assert.Matches("^([0-9A-F]{2}:){5}[0-9A-F]{2}(;|$)", saved.LastMacAddresses);
            // The fake API sees the requests coming from loopback, so that is the stored address.
            Assert.Equal("127.0.0.1", saved.LastIpv4Address);
            Assert.Equal(userName, saved.OwnerEmail);
        }

        [Fact]
        public async Task PublicAddressAndServerClock()
        {
            Assert.Equal(IPAddress.Loopback, await UserClient.GetPublicIp());
            Assert.InRange(await UserClient.GetUTC(), DateTime.UtcNow.AddSeconds(-5), DateTime.UtcNow.AddSeconds(5));

            // With the server clock five minutes ahead, the offset lands near 300000 ms and chat
            // messages are stamped with the corrected time.
            servers.Api.ClockOffset = TimeSpan.FromMinutes(5);
            try
            {
                await NetworkTimeHelper.Synchronize();
                Assert.InRange(NetworkTimeHelper.TimeOffsetInMs, 295000, 305000);
                Assert.InRange(new Common.Client.Messages.ChatMessage("Alice", "hi").SentTime, DateTime.UtcNow.AddMinutes(4.9), DateTime.UtcNow.AddMinutes(5.1));
            }
            finally
            {
                // The offset is reset and synchronized again in finally, because NetworkTimeHelper
                // keeps it for all later tests.
                servers.Api.ClockOffset = TimeSpan.Zero;
                await NetworkTimeHelper.Synchronize();
            }

            Assert.InRange(NetworkTimeHelper.TimeOffsetInMs, -5000, 5000);
        }
    }
}
