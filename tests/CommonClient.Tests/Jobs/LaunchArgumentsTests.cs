/*
 * Covers the two launch parsers. ConnectionInfo.TryParse turns a custom-scheme link plus an
 * optional display name into relay host, port, role, room and user. CommandLineArguments reads
 * slash or dash switches and also accepts such a link. Malformed links are refused with false from
 * TryParse and with an ApplicationException from CommandLineArguments. A password passed alongside
 * a refused link must appear in neither the exception message nor the log.
 */
using System;
using System.Diagnostics;
using Common.Client.Models;
using log4net;
using log4net.Appender;
using log4net.Config;
using Xunit;

namespace CommonClient.Tests.Jobs
{
    public class LaunchArgumentsTests
    {
        [Fact]
        public void LinksGiveRelayPortRoleRoomAndUser()
        {
            Assert.True(ConnectionInfo.TryParse(new[] { "remotesupport://relay.test:8443/view/ROOM1", "Bob" }, out var viewer));
            // A port given after a colon is used, and the second argument becomes the display
            // name.
            Assert.Equal(("relay.test", 8443, ConnectionInfo.ConnectionRole.Viewer, "ROOM1", "Bob"),
                (viewer.RelayHostname, viewer.Port, viewer.Role, viewer.RoomId, viewer.DisplayName));

            // Without a port, 443 is used. In share-unattended links the segment after the room is
            // read as the integer user id, and the trailing segment is ignored. The display name
            // argument is replaced by the machine name and session id.
            Assert.True(ConnectionInfo.TryParse(new[] { "remotesupport://relay.test/share-unattended/ROOM2/42/x", "Ignored" }, out var sharer));
            Assert.Equal(("relay.test", 443, ConnectionInfo.ConnectionRole.UnattendedSharer, "ROOM2", 42),
                (sharer.RelayHostname, sharer.Port, sharer.Role, sharer.RoomId, sharer.UserId));
            Assert.Equal($"{Environment.MachineName}#{Process.GetCurrentProcess().SessionId}", sharer.DisplayName);

            // A non-numeric port is not rejected: the whole host:port text stays as the hostname
            // and the port falls back to 443.
            Assert.True(ConnectionInfo.TryParse(new[] { "remotesupport://relay.test:port/share/ROOM3" }, out var odd));
            Assert.Equal(("relay.test:port", 443, ConnectionInfo.ConnectionRole.Sharer), (odd.RelayHostname, odd.Port, odd.Role));
        }

        /// <summary>
        /// Refused cases: an extra segment after a view room, an empty room, an empty host, and a
        /// bare path.
        /// </summary>
        [Theory]
        [InlineData("remotesupport://relay.test/view/ROOM/42")]
        [InlineData("remotesupport://relay.test/view/")]
        [InlineData("remotesupport:///view/ROOM")]
        [InlineData("/id")]
        public void InvalidLinksAreRefused(string link)
        {
            Assert.False(ConnectionInfo.TryParse(new[] { link }, out _));
        }

        [Fact]
        public void ArgumentsSetTheirSwitches()
        {
            // /ID in capitals and -wait with a dash are both recognised. /unknown is skipped
            // without swallowing the next switch. A value may contain a space or be empty, and
            // /enable-wakeonlan and /oem take no value.
            var arguments = new CommandLineArguments(new[]
            {
                "/ID", "123 456", "/password", "Pwd", "-wait", "99", "/setapihostname", "api.test",
                "/enable-wakeonlan", "/unknown", "/computer-name", "", "/oem"
            });
            Assert.Equal(("123 456", "Pwd", 99, "api.test", true), (arguments.IdToConnectTo, arguments.PasswordToUseToConnectTo,
                arguments.WaitForPid, arguments.ApiHostname, arguments.EnableWakeOnLan.Value));
            // This set of switches marks the run as client configuration, while /update alone does
            // not.
            Assert.True(arguments.IsClientConfiguration);
            Assert.True(arguments.IsOem);
            Assert.Equal(string.Empty, arguments.ComputerName);

            // A wait value that is not a number leaves WaitForPid at 0 instead of throwing.
            Assert.Equal(0, new CommandLineArguments(new[] { "-wait", "soon" }).WaitForPid);
            Assert.False(new CommandLineArguments(new[] { "/update" }).IsClientConfiguration);

            // CommandLineArguments also accepts a bare link and exposes the parsed result through
            // Info.
            var unattended = new CommandLineArguments(new[] { "remotesupport://relay.test/share-unattended/ROOM" });
            Assert.Equal(ConnectionInfo.ConnectionRole.UnattendedSharer, unattended.Info.Role);

            // The refused link's passwords are neither logged nor put in the exception.
            var logged = new MemoryAppender();
            // A MemoryAppender is attached to the log repository of the assembly that holds
            // ConnectionInfo, so that anything logged while the arguments are refused can be
            // searched. The configuration is reset straight after.
            BasicConfigurator.Configure(LogManager.GetRepository(typeof(ConnectionInfo).Assembly), logged);
            var refused = Assert.Throws<ApplicationException>(() => new CommandLineArguments(new[] { "remotesupport://relay.test/view/ROOM", "Bob", "/password", "Pwd" }));
            LogManager.ResetConfiguration(typeof(ConnectionInfo).Assembly);
            Assert.DoesNotContain("Pwd", refused.Message);
            Assert.DoesNotContain(logged.GetEvents(), e => e.RenderedMessage.Contains("Pwd"));
        }
    }
}
