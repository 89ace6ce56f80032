/*
 * Plays the host program around one NetworkManager: TestHost implements the message, chat, status
 * and fingerprint interfaces and is passed in for each, recording all it receives in locked lists
 * that test threads poll. Connect builds the ConnectionInfo and starts the connection; for a
 * sharer it then waits for the relay's user list, so a viewer connecting next finds the sharer in
 * the room. A sharer also answers the relay's password checks itself. HostPair disposes a
 * connected sharer and viewer together, and TestFileUploadHelper keeps each host's files in its
 * own temp folder and builds gzip-compressed tar archives.
 */
using System;
using System.Collections.Generic;
using System.Formats.Tar;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using Common.Client;
using Common.Client.Helpers;
using Common.Client.Interfaces;
using Common.Client.Messages;
using Common.Client.Models;
using Xunit;

namespace CommonClient.Tests.Session
{
    /// <summary>
    /// The host program's side of a NetworkManager: it keeps what arrives, and as a sharer it
    /// answers the relay's password checks.
    /// </summary>
    internal sealed class TestHost : IProcessMessage, IDisplayChatMessage, IDisplayStatusMessage, IFingerprintHelper, IDisposable
    {
        private readonly List<GenericMessage> messages = new List<GenericMessage>();
        private readonly List<string> chatLines = new List<string>();
        private readonly List<string> statusLines = new List<string>();

        public NetworkManager NetworkManager { get; private set; }
        public TestFileUploadHelper FileUploadHelper { get; private set; }
        public string SharerPassword { get; private set; }
        public Action<GenericMessage> OnMessage { get; set; }

        /// <summary>
        /// SharerPassword is set only for sharer roles; ProcessMessage relies on it being null for
        /// viewers.
        /// </summary>
        public static TestHost Connect(ConnectionInfo.ConnectionRole role, int port, string room, string name, string password, bool isFreshdeskSet = false)
        {
            var host = new TestHost { FileUploadHelper = new TestFileUploadHelper() };
            if (ConnectionInfo.IsSharerRole(role))
            {
                host.SharerPassword = password;
            }

            var info = new ConnectionInfo { Role = role, RelayHostname = "localhost", Port = port, RoomId = room, DisplayName = name, Password = password, IsFreshdeskSet = isFreshdeskSet };
            // The host is passed as message processor, chat display, status display and
            // fingerprint helper.
            host.NetworkManager = new NetworkManager(info, host, host.FileUploadHelper, host, host, host);
            host.NetworkManager.Connect();
            if (host.SharerPassword != null)
            {
                // The relay answers only once it has admitted the sharer, so a viewer that joins
                // next finds it there.
                host.NetworkManager.SendMessage(new GetRoomUsernamesMessage(GetRoomUsernamesReason.UpdateRoomUserList));
                host.WaitFor<GetRoomUsernamesMessage>();
            }

            return host;
        }

        /// <summary>
        /// A nine-digit room id from 100000000 to 999999998, since the upper bound is exclusive.
        /// </summary>
        public static string NewRoom() => Random.Shared.Next(100000000, 999999999).ToString();

        /// <summary>
        /// A sharer and a viewer in a new room, the viewer admitted.
        /// </summary>
        public static HostPair ConnectPair(int port, bool isFreshdeskSet = false)
        {
            var room = NewRoom();
            // Both sides use "abcd", so the viewer is admitted.
            var sharer = Connect(ConnectionInfo.ConnectionRole.Sharer, port, room, "Sharer", "abcd", isFreshdeskSet);
            sharer.WaitForChat("Connected to the relay server");
            var viewer = Connect(ConnectionInfo.ConnectionRole.Viewer, port, room, "Viewer", "abcd");
            sharer.WaitForChat("Viewer has joined the room");
            return new HostPair(sharer, viewer);
        }

        public void ProcessMessage(GenericMessage message)
        {
            // Only requests are answered, and only by a sharer. The reply is marked as an answer,
            // carries the result of comparing the given password with SharerPassword, and echoes
            // UniqueId so the relay can match it.
            if (message is ValidatePasswordMessage check && !check.isValidationAnswer && SharerPassword != null)
            {
                NetworkManager.SendMessage(new ValidatePasswordMessage(true, check.ViewerGivenPassword == SharerPassword, check.UniqueId, string.Empty));
            }

            // The handler runs before the message is stored, so a message found by WaitFor has
            // already been handled.
            OnMessage?.Invoke(message);
            lock (messages)
            {
                messages.Add(message);
            }
        }

        public void DisplayChatMessage(ChatMessage chatMessage, bool isBold = true)
        {
            lock (chatLines)
            {
                chatLines.Add($"{chatMessage.Username}: {chatMessage.Text}");
            }
        }

        public void DisplayStatusMessage(string message)
        {
            lock (statusLines)
            {
                statusLines.Add(message);
            }
        }

        public string Get() => "test-fingerprint";

        /// <summary>
        /// Returns the first matching message in arrival order, including ones received before the
        /// call. Nothing is removed, so a second call finds the same message.
        /// </summary>
        public T WaitFor<T>(Func<T, bool> match = null) where T : GenericMessage => WaitFor(messages, match);

        /// <summary>
        /// Waits until a message of type T that matches is in messages, which another thread fills.
        /// </summary>
        public static T WaitFor<T>(List<GenericMessage> messages, Func<T, bool> match) where T : GenericMessage
        {
            T found = null;
            WaitUntil(() =>
            {
                lock (messages)
                {
                    // Searched under the lock because the network side appends to the list
                    // concurrently.
                    found = messages.OfType<T>().FirstOrDefault(m => match == null || match(m));
                }

                return found != null;
            });
            return found;
        }

        public bool HasReceived<T>(Func<T, bool> match = null) where T : GenericMessage
        {
            lock (messages)
            {
                return messages.OfType<T>().Any(m => match == null || match(m));
            }
        }

        /// <summary>
        /// Counts lines containing the text, so each reconnect adds one more "Connected to the
        /// relay server" line.
        /// </summary>
        public int ChatLinesWith(string text)
        {
            lock (chatLines)
            {
                return chatLines.Count(line => line.Contains(text));
            }
        }

        public void WaitForChat(string text) => WaitUntil(() => ChatLinesWith(text) > 0);

        public void WaitForStatus(string text) => WaitUntil(() =>
        {
            lock (statusLines)
            {
                return statusLines.Any(line => line.Contains(text));
            }
        });

        /// <summary>
        /// Polls every 20 ms and fails with "Timed out" after the given seconds (10 by default).
        /// The condition is tested before the deadline, so a condition that is already true always
        /// returns.
        /// </summary>
        public static void WaitUntil(Func<bool> condition, int seconds = 10)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < until, "Timed out");
                Thread.Sleep(20);
            }
        }

        public void Dispose()
        {
            // Disposing only disconnects; the host's temp folder is left in place.
            NetworkManager.Disconnect();
        }
    }

    internal sealed class HostPair : IDisposable
    {
        public HostPair(TestHost sharer, TestHost viewer)
        {
            Sharer = sharer;
            Viewer = viewer;
        }

        public TestHost Sharer { get; }
        public TestHost Viewer { get; }

        public void Dispose()
        {
            Viewer.Dispose();
            Sharer.Dispose();
        }
    }

    /// <summary>
    /// The host's file handling: received files go to a folder of their own, archives are tar.gz.
    /// </summary>
    internal sealed class TestFileUploadHelper : FileUploadHelper
    {
        /// <summary>
        /// Each helper instance has its own temp folder, so sharer and viewer never share files.
        /// </summary>
        public string Folder { get; } = Directory.CreateTempSubdirectory().FullName;

        public override string GetFileUploadDestinationFilePath(ConnectionInfo.ConnectionRole currentRole, string targetFileName, bool isForClipboard = false)
        {
            // Clipboard files and other received files go to separate subfolders; the role is not
            // used.
            return Path.Combine(Folder, isForClipboard ? "clipboard" : "downloads", targetFileName);
        }

        public override bool TryArchiveFolder(string folderPath, out string archivePath)
        {
            return TryArchive(new List<string> { folderPath }, out archivePath);
        }

        public override bool TryExtract(string archivePath, string extractDestinationPath)
        {
            // Unpacks gzip then tar into the destination, overwriting existing files.
            using var gzip = new GZipStream(File.OpenRead(archivePath), CompressionMode.Decompress);
            TarFile.ExtractToDirectory(gzip, extractDestinationPath, true);
            return true;
        }

        public override bool TryArchive(List<string> paths, out string archivePath)
        {
            // The archive is named with a new Guid followed by ArchiveRSExtension, inside this
            // helper's folder.
            archivePath = Path.Combine(Folder, Guid.NewGuid() + ArchiveRSExtension);
            using var gzip = new GZipStream(File.Create(archivePath), CompressionLevel.Fastest);
            using var tar = new TarWriter(gzip);
            // Each path that exists as a file is stored under its bare file name.
            foreach (var path in paths.Where(File.Exists))
            {
                tar.WriteEntry(path, Path.GetFileName(path));
            }

            return true;
        }
    }
}
