/*
 * Exercises clipboard sharing between a sharer and a viewer joined through the fixture's relay.
 * TestClipboardManager derives from ClipboardManagerBase and attaches to one TestHost: every
 * message the host receives goes through Process to the matching base handler, and outgoing
 * messages leave through the host's NetworkManager, optionally after a delay. A test copies on the
 * sharer with ClipboardChanged and waits for the viewer to record the update. It then calls Paste,
 * which asks the sharer for that clipboard under a fresh request id and collects the result in
 * Received. The lists are written under locks while messages are processed, and the tests poll
 * them with TestHost.WaitUntil.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Common.Client.Helpers;
using Common.Client.Messages;
using Common.Client.Models;
using Xunit;
using Role = Common.Client.Models.ConnectionInfo.ConnectionRole;

namespace CommonClient.Tests.Session
{
    /// <summary>
    /// A clipboard manager as a host program writes one: it asks for the peer's clipboard on
    /// paste, and keeps the contents it receives.
    /// </summary>
    internal sealed class TestClipboardManager : ClipboardManagerBase
    {
        /// <summary>
        /// Each completed paste is appended here by SetClipboard, under a lock because the tests
        /// read it while transfers may still be in progress.
        /// </summary>
        public readonly List<ClipboardContents> Received = new List<ClipboardContents>();
        public readonly List<UpdateClipboardMessage> Updates = new List<UpdateClipboardMessage>();
        /// <summary>
        /// One entry per cancel received, holding what ProcessCancelClipboardRequestMessage
        /// returned; the second test expects true for a cancel that names the running request.
        /// </summary>
        public readonly List<bool> Cancellations = new List<bool>();
        /// <summary>
        /// Counts ResetClipboard calls; the first test expects exactly one once the first update
        /// has arrived on the viewer.
        /// </summary>
        public int ResetCount;

        /// <summary>
        /// sendDelayInMs is slept before each outgoing message, which stretches a large transfer
        /// long enough for the cancellation test to interrupt it.
        /// </summary>
        public TestClipboardManager(TestHost host, int sendDelayInMs = 0)
        {
            // Archives are built and read through the host's helper, so they land in that host's
            // own temp folder.
            UploadHelper = host.FileUploadHelper;
            SendMessage = message =>
            {
                // With the default of 0 this sleep only yields the thread.
                Thread.Sleep(sendDelayInMs);
                host.NetworkManager.SendMessage(message);
            };
            // Replaces the host's single OnMessage handler, so each host drives one manager.
            // TestHost calls it before storing the message.
            host.OnMessage = Process;
        }

        private void Process(GenericMessage message)
        {
            switch (message)
            {
                // The base class handles the update before it is recorded, so once a test sees
                // Updates.Count rise, effects such as ResetCount are already visible.
                case UpdateClipboardMessage update:
                    ProcessUpdateClipboardMessage(update);
                    lock (Updates) Updates.Add(update);
                    break;
                // Sharer side: the peer wants this side's clipboard.
                case AskForClipboardMessage ask:
                    ProcessAskForClipboardMessage(ask);
                    break;
                // Viewer side: a piece of the clipboard it asked for.
                case ClipboardFragmentMessage fragment:
                    ProcessClipboardFragmentMessage(fragment);
                    break;
                case CancelClipboardRequestMessage cancel:
                    lock (Cancellations) Cancellations.Add(ProcessCancelClipboardRequestMessage(cancel));
                    break;
            }
        }

        internal override bool EnableClipboardCallback { get; set; } = true;
        internal override void LogDebug(string message) { }
        internal override void LogError(string message, Exception e = null) { }
        internal override void AddClipboardContentFilePath(string clipboardContentFilePath) { }

        /// <summary>
        /// Wraps the given file as a text-only clipboard with a new Guid each call, so two calls on
        /// the same path give two distinct clipboards. Always returns true.
        /// </summary>
        internal override bool TryGetClipboardContents(string clipboardContentFilePath, out ClipboardContents contents, out string shortTextClipboard)
        {
            contents = new ClipboardContents(new ClipboardContent(Guid.NewGuid(), clipboardContentFilePath, ClipboardContentType.Text));
            shortTextClipboard = null;
            return true;
        }

        /// <summary>
        /// Starts a request: a new id, a helper bound to that id and to the completion and progress
        /// callbacks, and CurrentClipboardRequest set so that fragments and cancels can be matched
        /// against it. The ask names the clipboard id carried by the update.
        /// </summary>
        internal override void RetrieveClipboardContent(UpdateClipboardMessage message)
        {
            var requestId = Guid.NewGuid();
            clipboardMessageHelper = new ClipboardMessageHelper(requestId, _ => { }, OnClipboardSyncCompleted, OnClipboardSyncProgress);
            CurrentClipboardRequest = new KeyValuePair<Guid, UpdateClipboardMessage>(requestId, message);
            SendMessage(new AskForClipboardMessage(requestId, message.ClipboardId));
        }

        /// <summary>
        /// Stops the helper created by the latest request only.
        /// </summary>
        internal override void OnClipboardSyncCancelled() => clipboardMessageHelper.Stop();
        internal override void OnClipboardSyncProgress(float progression) { }
        internal override void OnClipboardSyncCompleted(ClipboardContents contents) => SetClipboard(contents);
        /// <summary>
        /// Always requests the last announced clipboard, so pasting again fetches the same
        /// clipboard again.
        /// </summary>
        internal override void Paste() => RetrieveClipboardContent(LatestUpdateClipboardMessage);

        internal override void SetClipboard(ClipboardContents contents)
        {
            lock (Received) Received.Add(contents);
        }

        /// <summary>
        /// Incremented without a lock; the test reads it only after waiting for the update.
        /// </summary>
        internal override void ResetClipboard() => ResetCount++;
    }

    /// <summary>
    /// Shares the single Servers fixture, so the relay and API are started once for all tests in
    /// the collection.
    /// </summary>
    [Collection("servers")]
    public class ClipboardTests
    {
        private readonly Servers servers;

        public ClipboardTests(Servers servers)
        {
            this.servers = servers;
        }

        [Fact]
        public void CopiedTextAndFilesArriveOnPaste()
        {
            using var pair = TestHost.ConnectPair(servers.Relay.Port);
            var sharerHost = pair.Sharer;
            var viewerHost = pair.Viewer;
            var sharer = new TestClipboardManager(sharerHost);
            var viewer = new TestClipboardManager(viewerHost);

            // 17 characters repeated 5000 times gives 85,000 characters, about 170 KB once written
            // as UTF-16.
            var text = string.Concat(Enumerable.Repeat("Bonjour le monde ", 5000));
            var textFile = Path.Combine(sharerHost.FileUploadHelper.Folder, "copied.txt");
            File.WriteAllText(textFile, text, Encoding.Unicode);
            sharer.TryGetClipboardContents(textFile, out var textContents, out _);
            // Announces the copy; the viewer only receives an UpdateClipboardMessage until it
            // pastes.
            sharer.ClipboardChanged(textContents);
            TestHost.WaitUntil(() => viewer.Updates.Count == 1);
            Assert.Equal(1, viewer.ResetCount);
            viewer.Paste();
            TestHost.WaitUntil(() => viewer.Received.Count == 1);
            // Text arrives as a file whose path is recorded in the content, not as an inline
            // string.
            var receivedText = viewer.Received[0].Contents[ClipboardContentType.Text];
            Assert.Equal(text, File.ReadAllText(receivedText.ContentFilePath, Encoding.Unicode));

            var copiedFile = Path.Combine(sharerHost.FileUploadHelper.Folder, "photo.bin");
            // 150,000 bytes following the pattern (i * 7) truncated to a byte, so that corruption
            // shows up in the comparison.
            File.WriteAllBytes(copiedFile, Enumerable.Range(0, 150000).Select(i => (byte)(i * 7)).ToArray());
            var fileList = Path.Combine(sharerHost.FileUploadHelper.Folder, "files.txt");
            // A file drop list is a file holding the copied paths as UTF-16 text; here it holds
            // one path.
            File.WriteAllBytes(fileList, Encoding.Unicode.GetBytes(copiedFile));
            var fileContents = new ClipboardContents(new ClipboardContent(Guid.NewGuid(), fileList, ClipboardContentType.FileDropList));
            sharer.ClipboardChanged(fileContents);
            TestHost.WaitUntil(() => viewer.Updates.Count == 2);
            viewer.Paste();
            TestHost.WaitUntil(() => viewer.Received.Count == 2);
            // The copied files reach the viewer packed into a single archive, whose name the test
            // expects to end in #RS.tar.gz.
            var archive = viewer.Received[1].Contents[ClipboardContentType.FileDropList].ContentFilePath;
            Assert.EndsWith("#RS.tar.gz", archive);
            var extracted = Directory.CreateTempSubdirectory().FullName;
            // Unpacked with the viewer's helper (gzip around tar), and the file inside must equal
            // the original byte for byte.
            Assert.True(viewerHost.FileUploadHelper.TryExtract(archive, extracted));
            Assert.Equal(File.ReadAllBytes(copiedFile), File.ReadAllBytes(Path.Combine(extracted, "photo.bin")));

            // A second paste of the same files gets the same archive.
            viewer.Paste();
            TestHost.WaitUntil(() => viewer.Received.Count == 3);
            var again = viewer.Received[2].Contents[ClipboardContentType.FileDropList].ContentFilePath;
            // Compares the two received archives byte for byte.
            Assert.Equal(File.ReadAllBytes(archive), File.ReadAllBytes(again));

            // One copy holding two formats arrives as one clipboard with both.
            var bitmap = Path.Combine(sharerHost.FileUploadHelper.Folder, "copied.bmp");
            File.WriteAllBytes(bitmap, Enumerable.Range(0, 100000).Select(i => (byte)(i * 3)).ToArray());
            sharer.TryGetClipboardContents(textFile, out var bothContents, out _);
            // The bitmap is added under the same Id as the text, so both formats form one
            // clipboard.
            bothContents.Contents.TryAdd(ClipboardContentType.Bitmap, new ClipboardContent(bothContents.Id, bitmap, ClipboardContentType.Bitmap));
            sharer.ClipboardChanged(bothContents);
            TestHost.WaitUntil(() => viewer.Updates.Count == 3);
            viewer.Paste();
            // Waits for at least four, sleeps, then requires exactly four, so a second
            // SetClipboard for the other format would fail the test.
            TestHost.WaitUntil(() => viewer.Received.Count >= 4);
            Thread.Sleep(300);
            Assert.Equal(4, viewer.Received.Count);
            var both = viewer.Received[3].Contents;
            Assert.Equal(text, File.ReadAllText(both[ClipboardContentType.Text].ContentFilePath, Encoding.Unicode));
            Assert.Equal(File.ReadAllBytes(bitmap), File.ReadAllBytes(both[ClipboardContentType.Bitmap].ContentFilePath));
        }

        [Fact]
        public void CancelledRequestStopsAndStrayRequestsAreRefused()
        {
            using var pair = TestHost.ConnectPair(servers.Relay.Port);
            var sharerHost = pair.Sharer;
            var viewerHost = pair.Viewer;
            // The 20 ms sleep before each message on the sharer slows the 4 MB transfer enough for
            // the cancel to arrive mid-way.
            var sharer = new TestClipboardManager(sharerHost, sendDelayInMs: 20);
            var viewer = new TestClipboardManager(viewerHost);

            var bigFile = Path.Combine(sharerHost.FileUploadHelper.Folder, "big.txt");
            // 4,000,000 zero bytes, announced as text.
            File.WriteAllBytes(bigFile, new byte[4000000]);
            sharer.TryGetClipboardContents(bigFile, out var contents, out _);
            sharer.ClipboardChanged(contents);
            TestHost.WaitUntil(() => viewer.Updates.Count == 1);

            // An ask with unknown request and clipboard ids, and a cancel for an unknown request,
            // are both refused with false.
            Assert.False(sharer.ProcessAskForClipboardMessage(new AskForClipboardMessage(Guid.NewGuid(), Guid.NewGuid())));
            Assert.False(sharer.ProcessCancelClipboardRequestMessage(new CancelClipboardRequestMessage(Guid.NewGuid())));

            viewer.Paste();
            var requestId = viewer.CurrentClipboardRequest.Key;
            // A fragment for the right clipboard but with an unknown RequestId must be refused by
            // the viewer.
            var stray = new ClipboardFragmentMessage(contents.Id, 1, ClipboardContentType.Text, 1, 0, 1, 1, new byte[1]) { RequestId = Guid.NewGuid() };
            Assert.False(viewer.ProcessClipboardFragmentMessage(stray));

            // Lets the transfer get under way before it is cancelled.
            Thread.Sleep(200);
            // The cancel reaches the sharer over the network, while the viewer stops its own
            // helper directly.
            viewerHost.NetworkManager.SendMessage(new CancelClipboardRequestMessage(requestId));
            viewer.OnClipboardSyncCancelled();
            TestHost.WaitUntil(() => sharer.Cancellations.Count == 1);
            // true means the sharer matched the cancel to its running request.
            Assert.True(sharer.Cancellations[0]);
            // The sharer's token collection empties once its sending work has ended.
            TestHost.WaitUntil(() => sharer.ClipboardRequestsCancellationTokens.IsEmpty);
            Assert.Empty(viewer.Received);
            stray.RequestId = requestId;
            // Even a fragment with the real request id is refused once that request has been
            // cancelled.
            Assert.False(viewer.ProcessClipboardFragmentMessage(stray));
        }
    }
}
