// The library used the way a host program uses it: sign in against the central API, get this
// computer's remote support id and relay, then share and view through the relay, with a chat line
// each way and one file. Run it with example/run.sh, which starts the stand-ins it talks to.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Common.Client;
using Common.Client.Helpers;
using Common.Client.Interfaces;
using Common.Client.Messages;
using Common.Client.Models;
using Role = Common.Client.Models.ConnectionInfo.ConnectionRole;

public static class Program
{
    /// <summary>
    /// The steps run in a fixed order: the API calls and both waits must succeed before the relay
    /// is read, and each Host connects inside its constructor, so both sides are connected before
    /// any chat or upload is sent.
    /// </summary>
    public static async Task Main(string[] args)
    {
        // Expects the central API host name as the first argument; with no argument, indexing args
        // throws IndexOutOfRangeException.
        Api.Hostname = args[0];
        // The "N" format gives the GUID as 32 hex digits without hyphens, so each run registers a
        // new user name.
        var userName = $"example-{Guid.NewGuid():N}@example.com";
        var registered = await UserClient.RegisterAsync(userName, "example-password", "Example user");
        var signedIn = await UserClient.UserLoginAsync(userName, "example-password");
        // Registration counts as succeeded when the response type is the empty string; a null
        // response makes the ?. expression null, which compares unequal, so False is printed.
        Console.WriteLine($"Registered {userName}: {registered?.type == string.Empty}, signed in: {signedIn.isSuccess}");

        UserClient.InitializeComputerAndUserInfo("example-fingerprint", 1920, 1080);
        // Each wait is bounded at 10; because of ||, the computer info wait only runs when the
        // user info wait succeeded, and either failure stops the run.
        if (!UserClient.WaitForUserInfo(10) || !UserClient.WaitForCurrentComputerInfo(10))
        {
            throw new ApplicationException("The central API did not answer");
        }

        var computer = UserClient.currentComputerInfo;
        // NearestRelays maps host name to port; First throws InvalidOperationException when it is
        // empty.
        var relay = computer.NearestRelays.First();
        Console.WriteLine($"Remote support id {computer.RemoteSupportId}, relay {relay.Key}:{relay.Value}, shown as {UserClient.DisplayName}");

        // The sharer is built first, and each constructor sleeps 500 ms after connecting. Both
        // hosts get the same relay, the same room id (this computer's remote support id) and the
        // same password.
        var sharer = new Host("sharer", Role.Sharer, relay, computer.RemoteSupportId, "Example user", SharerCredentials.MyPassword);
        var viewer = new Host("viewer", Role.Viewer, relay, computer.RemoteSupportId, "Helper", SharerCredentials.MyPassword);
        viewer.NetworkManager.SendMessage(new ChatMessage("Helper", "Hello, how can I help?"));
        sharer.NetworkManager.SendMessage(new ChatMessage("Example user", "My printer does not print."));

        var file = Path.Combine(Path.GetTempPath(), "printer-fix.txt");
        File.WriteAllText(file, "Restart the print spooler.");
        var upload = new FileUploadManager(viewer.NetworkManager, new List<string> { file });
        upload.StartUploading();
        var received = sharer.Files.GetFileUploadDestinationFilePath(Role.Sharer, "printer-fix.txt");
        // Polls at most 100 times, 100 ms apart, so about 10 seconds; if the file never appears,
        // ReadAllText below throws FileNotFoundException.
        for (int i = 0; i < 100 && !File.Exists(received); i++)
        {
            Thread.Sleep(100);
        }

        Console.WriteLine($"[sharer] received {Path.GetFileName(received)}: {File.ReadAllText(received)}");
        Thread.Sleep(500);
        viewer.NetworkManager.Disconnect();
        sharer.NetworkManager.Disconnect();
        Console.WriteLine($"Signed out: {await UserClient.LogoutAsync()}");
    }

    /// <summary>
    /// What a host program gives the network manager: it prints what arrives, and as the sharer
    /// it checks the viewer's password.
    /// </summary>
    private sealed class Host : IProcessMessage, IDisplayChatMessage, IDisplayStatusMessage, IFingerprintHelper
    {
        /// <summary>
        /// Prefix of every console line this host prints, such as "[sharer] status: ...".
        /// </summary>
        private readonly string name;
        /// <summary>
        /// The password that ProcessMessage compares a viewer's given password against.
        /// </summary>
        private readonly string password;
        public readonly NetworkManager NetworkManager;
        /// <summary>
        /// Each Host gets its own Files, and so its own temporary folder; received files land in
        /// the receiving side's folder.
        /// </summary>
        public readonly Files Files = new Files();

        public Host(string name, Role role, KeyValuePair<string, int> relay, string room, string displayName, string password)
        {
            this.name = name;
            this.password = password;
            var info = new ConnectionInfo { Role = role, RelayHostname = relay.Key, Port = relay.Value, RoomId = room, DisplayName = displayName, Password = password };
            // this is passed in four places, once for each interface Host implements; Files goes
            // in separately as the upload helper.
            NetworkManager = new NetworkManager(info, this, Files, this, this, this);
            NetworkManager.Connect();
            Thread.Sleep(500);
        }

        public void ProcessMessage(GenericMessage message)
        {
            // Only requests (isValidationAnswer false) get a reply, so an incoming answer is never
            // answered again.
            if (message is ValidatePasswordMessage check && !check.isValidationAnswer)
            {
                // The reply is marked as an answer, carries whether the given password matched,
                // and echoes the request's UniqueId.
                NetworkManager.SendMessage(new ValidatePasswordMessage(true, check.ViewerGivenPassword == password, check.UniqueId, string.Empty));
            }
        }

        /// <summary>
        /// Prints "[name] user: text"; isBold does not change the output.
        /// </summary>
        public void DisplayChatMessage(ChatMessage chatMessage, bool isBold = true) => Console.WriteLine($"[{name}] {chatMessage.Username}: {chatMessage.Text}");
        public void DisplayStatusMessage(string message) => Console.WriteLine($"[{name}] status: {message}");
        /// <summary>
        /// Returns the same fingerprint string that Main gave to InitializeComputerAndUserInfo.
        /// </summary>
        public string Get() => "example-fingerprint";
    }

    /// <summary>
    /// Received files go to a folder of their own; this example archives nothing.
    /// </summary>
    private sealed class Files : FileUploadHelper
    {
        /// <summary>
        /// Created when the instance is built: a new, uniquely named folder under the temporary
        /// directory.
        /// </summary>
        private readonly string folder = Directory.CreateTempSubdirectory().FullName;

        /// <summary>
        /// The role and clipboard flag do not change the result, which is only folder plus file
        /// name; this lets Main work out where the sharer's copy will appear.
        /// </summary>
        public override string GetFileUploadDestinationFilePath(Role currentRole, string targetFileName, bool isForClipboard = false) => Path.Combine(folder, targetFileName);

        public override bool TryArchiveFolder(string folderPath, out string archivePath)
        {
            // Failure comes back as false with a null out path; the caller decides what follows.
            archivePath = null;
            return false;
        }

        public override bool TryExtract(string archivePath, string extractDestinationPath) => false;

        public override bool TryArchive(List<string> paths, out string archivePath)
        {
            archivePath = null;
            return false;
        }
    }
}
