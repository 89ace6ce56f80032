/*
 * Checks that files uploaded from viewer to sharer in a session with helpdesk notes turned on
 * become attachments on the sharer's side only. UserClient then sends a note with those
 * attachments for a ticket to the fake API, and a note sent without a session is refused.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CentralizedAPI.Requests;
using Common.Client;
using Common.Client.Models;
using CommonClient.Tests.Session;
using Xunit;
using Role = Common.Client.Models.ConnectionInfo.ConnectionRole;

namespace CommonClient.Tests.Central
{
    [Collection("servers")]
    public class HelpdeskNoteTests
    {
        private readonly Servers servers;

        public HelpdeskNoteTests(Servers servers)
        {
            this.servers = servers;
        }

        [Fact]
        public async Task FilesReceivedInTheSessionBecomeTheNoteAttachments()
        {
            await Servers.SignInNewUser("judy");
            using var pair = TestHost.ConnectPair(servers.Relay.Port, isFreshdeskSet: true);
            var (sharer, viewer) = (pair.Sharer, pair.Viewer);

            var folder = sharer.FileUploadHelper.Folder;
            // Each file is filled with its name's length as the byte value: "app.log.3" has 9
            // characters, so its 2000 bytes are all 9. dump.zip is one byte over 20 MiB.
            var files = new Dictionary<string, int> { ["app.log"] = 1000, ["app.log.3"] = 2000, ["notes.docx"] = 100, ["dump.zip"] = 20971521 };
            foreach (var file in files)
            {
                File.WriteAllBytes(Path.Combine(folder, file.Key), Enumerable.Repeat((byte)file.Key.Length, file.Value).ToArray());
            }

            var upload = new FileUploadManager(viewer.NetworkManager, files.Keys.Select(name => Path.Combine(folder, name)).ToList());
            upload.StartUploading();
            TestHost.WaitUntil(() => !upload.IsBusy, 30);
            // The test waits for every file at its destination, not only for the upload to finish,
            // before reading the attachments.
            TestHost.WaitUntil(() => files.Keys.All(name => File.Exists(sharer.FileUploadHelper.GetFileUploadDestinationFilePath(Role.Sharer, name))), 30);

            var attachments = sharer.NetworkManager.helpdeskAttachments;
            // Only the two log files become attachments; the document and the zip file do not.
            Assert.Equal(new[] { "app.log", "app.log.3" }, attachments.Select(a => a.Key).OrderBy(k => k));
            Assert.Empty(viewer.NetworkManager.helpdeskAttachments);

            Assert.True(await UserClient.AddFreshdeskNote(new AddHelpdeskNoteRequest { Content = "Session notes", Attachments = attachments }, 42));
            var (ticketId, note) = servers.Api.HelpdeskNotes.Last();
            Assert.Equal((42, "Session notes"), (ticketId, note.Content));
            // The attachment reaches the server with its bytes unchanged.
            Assert.Equal(Enumerable.Repeat((byte)"app.log.3".Length, 2000), note.Attachments.Single(a => a.Key == "app.log.3").Value);

            Servers.ForgetSession();
            // With the session forgotten, the note is refused.
            Assert.False(await UserClient.AddFreshdeskNote(new AddHelpdeskNoteRequest { Content = "Unsigned" }, 43));
        }
    }
}
