/*
 * Checks session reports: three past sessions of one computer are loaded into the fake API from a
 * JSON file and one live session is run through the relay, then sum-up and detailed reports are
 * read for several date ranges and a comment is changed. Sessions of 30, 45 and 10 minutes at 3,
 * 20 and 60 days ago make each range's totals easy to trace.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CentralizedAPI.Reports;
using Common.Client;
using CommonClient.Tests.Session;
using Newtonsoft.Json;
using Xunit;
using Role = Common.Client.Models.ConnectionInfo.ConnectionRole;

namespace CommonClient.Tests.Central
{
    [Collection("servers")]
    public class ReportTests
    {
        private readonly Servers servers;

        public ReportTests(Servers servers)
        {
            this.servers = servers;
        }

        [Fact]
        public async Task ReportsSumUpAndListTheSessions()
        {
            await Servers.SignInNewUser("heidi");
            var computer = (await UserClient.GetCurrentComputerAsync("fingerprint-hash")).RemoteSupportId;

            var sessionsFile = Path.GetTempFileName();
            File.WriteAllText(sessionsFile, JsonConvert.SerializeObject(new[] { Session(computer, 3, 30), Session(computer, 20, 45), Session(computer, 60, 10) }));
            servers.Api.LoadSessions(sessionsFile);

            // A sharer and a viewer join with the same computer and password; the chat lines show
            // the viewer joining and leaving, so the server records a short live session.
            using (var sharer = TestHost.Connect(Role.Sharer, servers.Relay.Port, computer, "Sharer", "abcd"))
            {
                using (var viewer = TestHost.Connect(Role.Viewer, servers.Relay.Port, computer, "Viewer", "abcd"))
                {
                    sharer.WaitForChat("Viewer has joined the room");
                }

                sharer.WaitForChat("Viewer has left the room");
            }

            // Once the live session is recorded, the report without dates holds three sessions:
            // the 3- and 20-day-old ones and the live one, but not the 60-day-old one.
            TestHost.WaitUntil(() => UserClient.GetReport().Result.Count == 3);

            var week = await UserClient.GetSumUpReport(SumUpReportName.Last7Days);
            // Last 7 days holds the 3-day-old session and the live one: 30 minutes plus less than
            // one.
            Assert.Equal(2, week.TotalSessions);
            Assert.InRange(week.TotalMinutes, 30, 31);
            var month = await UserClient.GetSumUpReport(SumUpReportName.Last30Days);
            // Last 30 days adds the 20-day-old session: 30 + 45 plus the live fraction, which the
            // cast drops to 75.
            Assert.Equal((3, 75), (month.TotalSessions, (int)month.TotalMinutes));
            var custom = await UserClient.GetSumUpReport(SumUpReportName.Custom, DateTime.UtcNow.AddDays(-70), DateTime.UtcNow.AddDays(-10));
            // From 70 to 10 days ago come the 20- and 60-day-old sessions: 45 + 10 = 55.
            Assert.Equal((2, 55d), (custom.TotalSessions, custom.TotalMinutes));
            // An unknown report name gives null.
            Assert.Null(await UserClient.GetSumUpReport("yesterday"));

            var older = await UserClient.GetReport(DateTime.UtcNow.AddDays(-90), DateTime.UtcNow.AddDays(-10));
            Assert.Equal(new[] { 45d, 10d }, older.Select(s => s.Duration));
            var live = (await UserClient.GetReport()).Single(s => s.Duration < 1);
            // The live session lists its viewer before its sharer.
            Assert.Equal(new[] { "Viewer", "Sharer" }, live.ParticipantConnections.Select(p => p.Username));

            Assert.True(await UserClient.ChangeSessionComment(older[0].Id, "Printer fixed"));
            Assert.Equal("Printer fixed", (await UserClient.GetReport(DateTime.UtcNow.AddDays(-90))).Single(s => s.Id == older[0].Id).Comment);
            // An id no session has makes the change return false.
            Assert.False(await UserClient.ChangeSessionComment(-1, "Nothing"));
        }

        /// <summary>
        /// Builds a finished session that started daysAgo days before now and lasted minutes, with
        /// one viewer for the whole time.
        /// </summary>
        private static DetailedSession Session(string remoteSupportId, int daysAgo, double minutes)
        {
            var startedAt = DateTime.UtcNow.AddDays(-daysAgo);
            return new DetailedSession
            {
                RemoteSupportId = remoteSupportId,
                StartedAt = startedAt,
                EndedAt = startedAt.AddMinutes(minutes),
                Duration = minutes,
                ParticipantConnections = new List<ParticipantConnection> { new ParticipantConnection { Username = "Viewer", Duration = minutes } }
            };
        }
    }
}
