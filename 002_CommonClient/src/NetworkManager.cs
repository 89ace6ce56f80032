/*
 * Keeps one TLS 1.2 connection to a relay server and sends protocol messages over it. Connect
 * authenticates, retrying once without a target host. It then writes a sharer or viewer hello
 * message depending on the role, marks the manager as listening and starts a background thread
 * running Listen. SendMessage serializes writes under lockSend and counts uploaded bytes, while
 * Disconnect clears the listening flag and closes the stream and socket. A threading timer firing
 * every second rebuilds the connection whenever tryReconnect is set, guarded by lockReconnect so
 * attempts never overlap.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Threading;
using System.Timers;
using Common.Client.Helpers;
using Common.Client.Interfaces;
using Common.Client.Messages;
using Common.Client.Models;
using Common.Client.Settings;
using log4net;

using Timer = System.Timers.Timer;

namespace Common.Client
{
    // This is the core of the Client-Side network manager.
    // Common to RemoteControl, FileSharing, and Chat
    public partial class NetworkManager : IUploadDownloadInfo
    {
        private readonly IProcessMessage messageProcessor;
        public readonly IFingerprintHelper fingerprintHelper;
        public readonly FileUploadHelper fileUploadHelper;
        public readonly IDisplayChatMessage chatMessageDisplayer;
        private readonly IDisplayStatusMessage statusMessageDisplayer;
        private Thread relayListener;
        private System.Threading.Timer reconnectingTimer;
        private const long MaxFileLengthAsHelpdeskAttachment = 20971520;
        private const string AcceptedExtensionsInFreshdeskAttachmentPattern = @"\.(7z|bin|bmp|crt|dll|gz|ini|jks|jpeg|jpg|js|json|key|log|p12|pfx|png|rar|reg|tar|txt|xml|zip)(\.\d+)?$";

        private long helpdeskAttachmentsCurrentSize;
        internal List<KeyValuePair<string, byte[]>> helpdeskAttachments = new List<KeyValuePair<string, byte[]>>();
        /// <summary>
        /// Held for the whole write, flush and count sequence so concurrent callers never
        /// interleave bytes on the SslStream.
        /// </summary>
        private readonly object lockSend = new object();
        /// <summary>
        /// Taken with TryEnter by the reconnect callback, so a tick that arrives while a reconnect
        /// is still running is skipped rather than queued.
        /// </summary>
        private readonly object lockReconnect = new object();
        internal TcpClient Client { get; private set; }
        internal SslStream Stream { get; private set; }

        private readonly ConcurrentDictionary<int, UploadedFile> files;

        private readonly ConnectionInfo info;
        /// <summary>
        /// Gate for SendMessage: false until Connect has written the hello message, and set false
        /// first thing in Disconnect.
        /// </summary>
        private bool isListening;
        private static readonly ILog log = LogManager.GetLogger("NetworkManager");
        public long NbBytesUploaded { get; private set; }
        public long NbBytesDownloaded { get; private set; }

        /// <summary>
        /// Read and cleared by the one-second reconnect callback, and set back to true there when a
        /// reconnect attempt throws.
        /// </summary>
        private bool tryReconnect;
        public bool SwitchToDirectConnection = false;
        public NetworkManager(ConnectionInfo info, IProcessMessage messageProcessor, FileUploadHelper fileUploadHelper, IDisplayChatMessage chatMessageDisplayer, IDisplayStatusMessage statusMessageDisplayer, IFingerprintHelper fingerprintHelper)
        {
            this.info = info;
            this.messageProcessor = messageProcessor;
            this.fileUploadHelper = fileUploadHelper;
            this.chatMessageDisplayer = chatMessageDisplayer;
            this.statusMessageDisplayer = statusMessageDisplayer;
            this.fingerprintHelper = fingerprintHelper;
            files = new ConcurrentDictionary<int, UploadedFile>();
            // Runs from construction: first tick after 1 s, then one tick every 1 s.
            reconnectingTimer = new System.Threading.Timer(CallbackReconnect, null, 1000, 1000);
        }

        private void CallbackReconnect(object state)
        {
            if (Monitor.TryEnter(lockReconnect))
            {
                try
                {
                    // The flag is cleared before the attempt so a successful reconnect is not
                    // repeated on the next tick.
                    if (tryReconnect)
                    {
                        log.Debug("Try reconnecting");
                        tryReconnect = false;
                        // Disconnect also waits briefly for the old listener thread before Connect
                        // builds a new socket and thread.
                        Disconnect();
                        Connect();
                    }
                }
                catch (Exception e)
                {
                    log.Error("An error occurred while trying to reconnect", e);
                    // Re-arms the flag so the next tick, one second later, tries again.
                    tryReconnect = true;
                }
                finally
                {
                    Monitor.Exit(lockReconnect);
                }
            }
        }

        /// <summary>
        /// Starts at MinValue, so CheckLastKeepAlive treats it as overdue until it is updated.
        /// </summary>
        private DateTime LastKeepAlive = DateTime.MinValue;
        private Timer checkLastKeepAliveTimer = new Timer(5000);

        /// <summary>
        /// Connect to the relay server and listen for packets
        /// </summary>
        public void Connect(bool isWakingOnLan = false, bool isWolFirstAttempt = false)
        {
            string errorMessage;

            // Two authentication attempts are made; if both fail, the collected error text is
            // thrown.
            if (!TryAuthenticateAsClient(out errorMessage))
            {
                throw new ApplicationException(errorMessage);
            }

            // Session id of this process, sent to the relay with the sharer details.
            int sessionId = Process.GetCurrentProcess().SessionId;
            if (ConnectionInfo.IsSharerRole(info.Role))
            {
                // Sharers identify with room, user, OS user name, machine fingerprint and session;
                // the boolean is true only for the unattended sharer role.
                Stream.Write(new SharerConnectionMessage(
                    info.RoomId,
                    info.DisplayName,
                    info.UserId,
                    ConnectionInfo.ConnectionRole.UnattendedSharer.Equals(info.Role),
                    Environment.UserName,
                    this.fingerprintHelper.Get(),
                    sessionId,
                    System.Globalization.CultureInfo.CurrentCulture.EnglishName).GetRawMessage());
            }
            else
            {
                // Viewers send a password and the machine id instead of a fingerprint; the role
                // enum is sent as a single byte.
                Stream.Write(new ViewerConnectionMessage(
                    info.RoomId,
                    info.DisplayName,
                    info.UserId,
                    GlobalSettings.MachineId,
                    info.ComputerName,
                    info.Password,
                    (byte)info.Role,
                    System.Globalization.CultureInfo.CurrentCulture.EnglishName).GetRawMessage());
            }

            Stream.Flush();

            // TcpClient.Connected reflects the last I/O, so this catches a socket that dropped
            // during the hello write.
            if (!Client.Connected)
            {
                log.Error("An error occurred while connecting to relay server: " + info.RelayHostname);
                throw new Exception("Failed to connect to remote host: " + info.RelayHostname + ":443");
            }

            // During wake-on-LAN retries only the first attempt posts the connected notice, so
            // repeated attempts do not flood the chat.
            if (!isWakingOnLan || isWolFirstAttempt)
            {
                chatMessageDisplayer?.DisplayChatMessage(new ChatMessage(Lang.Translate("V1", "System"), Lang.Translate("V1", "ConnectedToRelayServer")));
            }


            // Must be set before the viewer's SendMessage below, which drops messages while this
            // is false.
            isListening = true;

            if (ConnectionInfo.ConnectionRole.Viewer.Equals(info.Role) && (!isWakingOnLan || isWolFirstAttempt))
            {
                statusMessageDisplayer?.DisplayStatusMessage(Lang.Translate("V1", "PleaseWaitUntilAScreenIsShared"));
                // Viewers ask for the room's user list right after connecting.
                GetRoomUsernamesMessage updateUsersMessage = new GetRoomUsernamesMessage(GetRoomUsernamesReason.UpdateRoomUserList);
                SendMessage(updateUsersMessage);
            }

            // The listener thread starts only after the hello and any initial request have been
            // written.
            relayListener = new Thread(() => Listen())
            {
                IsBackground = true,
                Priority = ThreadPriority.Normal,
                Name = "Listen to relay server"
            };

            relayListener.Start();
        }

        private void CheckLastKeepAlive(object source, ElapsedEventArgs eventArg)
        {
            try
            {
                // E.g. last keep-alive 16 s ago: the socket is shut down in both directions and
                // this timer is stopped, so no further check fires.
                if ((DateTime.Now - LastKeepAlive).TotalSeconds > 15)
                {
                    log.Error("shutting down tcp client cause keepAlive not received on time");
                    this.Client?.Client?.Shutdown(SocketShutdown.Both);
                    checkLastKeepAliveTimer.Stop();
                }
            }
            catch (Exception e)
            {
                log.Error("An error occurred while shutting down tcp client", e);
            }
        }


        private bool TryAuthenticateAsClient(out string errorMessage)
        {
            errorMessage = null;
            // The first attempt passes the relay host name as the TLS target host.
            bool isSuccess = TryAuthenticateAsClient(out string firstErrorMessage, false);
            if (firstErrorMessage != null)
            {
                errorMessage = firstErrorMessage;
            }

            if (!isSuccess)
            {
                log.Warn("First client authentication failed - retry using a different method");
                isSuccess = TryAuthenticateAsClient(out string secondErrorMessage, true);
                // The second message is appended only when it differs, e.g. two identical timeout
                // messages give one line.
                if (secondErrorMessage != null && !secondErrorMessage.Equals(firstErrorMessage))
                {
                    errorMessage += Environment.NewLine + secondErrorMessage;
                }
            }

            return isSuccess;
        }

        private bool TryAuthenticateAsClient(out string errorMessage, bool withoutTargetHost = false)
        {
            errorMessage = null;
            bool isSuccess = false;
            // The retry uses an empty target host; the TCP connection still goes to RelayHostname.
            string targetHost = withoutTargetHost ? "" : info.RelayHostname;
            try
            {
                // Tears down any previous socket, including one left by a failed first attempt.
                Disconnect();

                Client = new TcpClient(info.RelayHostname, info.Port)
                {
                    NoDelay = true
                };

                Stream = new SslStream(
                    Client.GetStream(),
                    false,
                    CertificateUtils.App_CertificateValidation);

                // Only TLS 1.2 is offered, with no client certificates and no revocation check;
                // the server certificate is judged by the callback passed above.
                Stream.AuthenticateAsClient(
                    targetHost,
                    null,
                    SslProtocols.Tls12,
                    false);

                isSuccess = true;
            }
            catch (Exception e)
            {
                log.Error("An error occured while authenticating client", e);
                // Outer and inner exception messages are joined with a newline for the caller.
                errorMessage = e.Message;
                if (e.InnerException != null)
                {
                    log.Error("This is the inner exception", e.InnerException);
                    errorMessage += Environment.NewLine + e.InnerException.Message;
                }
            }

            return isSuccess;
        }
        /// <summary>
        /// Close all connections
        /// </summary>
        public void Disconnect()
        {
            // Cleared first so SendMessage calls racing with teardown return without writing.
            isListening = false;

            if (Stream != null)
            {
                // The stream is closed before the TcpClient; both references are nulled, so
                // calling Disconnect again skips them.
                Stream.Close();
                Stream = null;
            }

            if (Client != null)
            {
                Client.Close();
                Client = null;
            }

            // Waits at most 1 s for the listener thread and goes on if it has not ended by then.
            if (relayListener != null)
                relayListener.Join(1000);
        }

        /// <summary>
        /// Send a packet to the server (thread safe)
        /// </summary>
        /// <param name="message">Message to send</param>
        public void SendMessage(GenericMessage message)
        {
            // Messages are dropped without notice while not listening or when null.
            if (!isListening || message == null)
                return;

            lock (lockSend)
            {
                // Re-checked under the lock because Disconnect may have closed or nulled the
                // stream in the meantime.
                if (Stream?.CanWrite == true)
                {
                    try
                    {
                        var messageRaw = message.GetRawMessage();
                        Stream.Write(messageRaw);
                        Stream.Flush();
                        // The counter grows by the length parsed from the raw message, and only
                        // after a successful flush.
                        NbBytesUploaded += GenericMessage.ParseMessageLength(messageRaw);
                    }
                    catch (SocketException e)
                    {
                        log.Error("Socket exception occurred while sending message type " + message.Type);
                        log.Error(e);
                    }
                    catch (Exception e)
                    {
                        log.Error("An error occurred while sending message type " + message.Type, e);
                    }
                }
            }
        }
    }
}
