/*
 * Tests sending files from the viewer to the sharer through a relay pair, and the checks
 * UploadedFile applies to incoming parts. FileUploadManager uploads a list of paths over the
 * viewer's NetworkManager, reports progress percentages and chat lines, and can be cancelled. The
 * sharer's TestFileUploadHelper decides where received files go, so the test looks for them under
 * its downloads or clipboard folder. The second test feeds UploadedFile hand-built
 * UploadFileMessage parts with no network involved.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Common.Client.Messages;
using Common.Client.Models;
using Xunit;
using Role = Common.Client.Models.ConnectionInfo.ConnectionRole;

namespace CommonClient.Tests.Session
{
    [Collection("servers")]
    public class FileTransferTests
    {
        private readonly Servers servers;

        public FileTransferTests(Servers servers)
        {
            this.servers = servers;
        }

        /// <summary>
        /// Each file gets a fresh temp folder and random content, so equal names never collide and
        /// a wrong copy fails the byte comparison.
        /// </summary>
        private static string NewFile(string name, int length)
        {
            var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, name);
            var bytes = new byte[length];
            Random.Shared.NextBytes(bytes);
            File.WriteAllBytes(path, bytes);
            return path;
        }

        [Fact]
        public void FilesAreSentWithProgressAndCancelled()
        {
            using var pair = TestHost.ConnectPair(servers.Relay.Port);
            var sharer = pair.Sharer;
            var viewer = pair.Viewer;

            var report = NewFile("report.txt", 200000);
            // A zero-length file is included to check that empty files also arrive.
            var empty = NewFile("empty.log", 0);
            var progress = new List<int>();
            var upload = new FileUploadManager(viewer.NetworkManager, new List<string> { report, empty }) { OnProgress = p => { lock (progress) progress.Add(p); } };
            upload.StartUploading();
            TestHost.WaitUntil(() => !upload.IsBusy);
            // The last progress report must be 100, with at least four reports across the two
            // files.
            Assert.Equal(100, progress[^1]);
            Assert.True(progress.Count >= 4);

            // Role.Sharer without the clipboard flag resolves to the downloads folder.
            var received = sharer.FileUploadHelper.GetFileUploadDestinationFilePath(Role.Sharer, "report.txt");
            TestHost.WaitUntil(() => File.Exists(received));
            Assert.Equal(File.ReadAllBytes(report), File.ReadAllBytes(received));
            TestHost.WaitUntil(() => File.Exists(sharer.FileUploadHelper.GetFileUploadDestinationFilePath(Role.Sharer, "empty.log")));
            viewer.WaitForChat("System: Upload completed for file report.txt");

            var cancelled = new FileUploadManager(viewer.NetworkManager, new List<string> { NewFile("big.bin", 1000000) });
            // Cancelling before StartUploading is expected to end the upload at once: a cancel
            // chat line, a Cancel UploadMessage on the sharer, and no received file.
            cancelled.Cancel();
            cancelled.StartUploading();
            TestHost.WaitUntil(() => !cancelled.IsBusy);
            viewer.WaitForChat("System: Upload cancelled for file big.bin");
            sharer.WaitFor<UploadMessage>(m => m.Action == UploadAction.Cancel);
            var notReceived = sharer.FileUploadHelper.GetFileUploadDestinationFilePath(Role.Sharer, "big.bin");
            Assert.False(File.Exists(notReceived));
            // No file with the .pending suffix may be left behind either.
            Assert.False(File.Exists(notReceived + ".pending"));

            var copied = NewFile("copied.png", 70000);
            // The error callback rethrows, so a failed send is not silently ignored; the file goes
            // to the clipboard folder, which is why the next lookup passes true.
            viewer.FileUploadHelper.SendFileFromClipboard(copied, viewer.NetworkManager, (message, e) => throw e);
            var pasted = sharer.FileUploadHelper.GetFileUploadDestinationFilePath(Role.Sharer, "copied.png", true);
            TestHost.WaitUntil(() => File.Exists(pasted));
            Assert.Equal(File.ReadAllBytes(copied), File.ReadAllBytes(pasted));
        }

        [Fact]
        public void ReceivedPartsMustFitTheAnnouncedFile()
        {
            // Only the temp folder exists; the "in" folder is never created here, so UploadedFile
            // must create it for the final read to succeed.
            var destination = Path.Combine(Directory.CreateTempSubdirectory().FullName, "in", "data.bin");
            var data = new byte[70000];
            Random.Shared.NextBytes(data);
            // 70,000 bytes split into one full part of MaxFilePartLength and a second part holding
            // the rest.
            var partLength = UploadFileMessage.MaxFilePartLength;
            var first = new UploadFileMessage(7, 1, data[..partLength], partLength);
            var second = new UploadFileMessage(7, 2, data[partLength..], data.Length - partLength);

            using (var file = new UploadedFile(7, "data.bin", data.Length, destination))
            {
                // Refused in turn: a wrong file id (8), part number 0, a part number beyond the
                // two the length allows, and a part 2 of the wrong length.
                Assert.False(file.AppendData(new UploadFileMessage(8, 1, data[..10], 10)));
                Assert.False(file.AppendData(new UploadFileMessage(7, 0, data[..10], 10)));
                Assert.False(file.AppendData(new UploadFileMessage(7, 3, data[..10], 10)));
                Assert.False(file.AppendData(new UploadFileMessage(7, 2, data[..10000], 10000)));
                // The valid second part, sent before the first, returns false, yet the file comes
                // out whole after the first part, so it was kept. The final content equals data,
                // so none of the refused parts were written.
                Assert.False(file.AppendData(second));
                Assert.True(file.AppendData(first));
            }

            Assert.Equal(data, File.ReadAllBytes(destination));

            using (var shortFile = new UploadedFile(9, "short.bin", data.Length, destination + ".2"))
            {
                // After a correct first part, a last part that leaves the file shorter than
                // announced throws.
                Assert.False(shortFile.AppendData(new UploadFileMessage(9, 1, data[..partLength], partLength)));
                Assert.Throws<Exception>(() => shortFile.AppendData(new UploadFileMessage(9, 2, data[..100], 100)));
            }

            // The failed file leaves no .pending file.
            Assert.False(File.Exists(destination + ".2.pending"));

            // A container announced with no length comes in one part.
            using (var container = new UploadedFile(10, "files#RS.tar.gz", 0, destination + ".3"))
            {
                // Announced with length 0 and a name ending in #RS.tar.gz, a single 100-byte part
                // completes the file at once.
                Assert.True(container.AppendData(new UploadFileMessage(10, 1, data[..100], 100)));
            }

            Assert.Equal(data[..100], File.ReadAllBytes(destination + ".3"));
        }
    }
}
