// Stand-in for the relay (stubs/): not product code. TLS on localhost; a room per room id; it
// admits a sharer, and a viewer only once the sharer has validated the viewer's password; it
// forwards every other message to the other members of the room, and sends keep-alives, join and
// leave lines and the sharer-left and no-viewer-left notices the clients expect.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CentralizedAPI.Reports;
using Common.Client.Messages;
using Newtonsoft.Json;

namespace RemoteSupport.Stubs
{
    public class RelayServerStub : IDisposable
    {
        private class Member
        {
            public TcpClient Client;
            public SslStream Stream;
            public string Name;
            public int UserId;
            public Room Room;
            public DateTime ConnectedAt = DateTime.UtcNow;
            private readonly object sendLock = new object();

            public void Send(GenericMessage message)
            {
                Send(message.GetRawMessage());
            }

            public void Send(byte[] rawMessage)
            {
                try
                {
                    lock (sendLock)
                    {
                        Stream.Write(rawMessage);
                        Stream.Flush();
                    }
                }
                catch (Exception)
                {
                    // The member is leaving; its own reader ends the connection.
                }
            }
        }

        private class Room
        {
            public string Id;
            public Member Sharer;
            public readonly List<Member> Viewers = new List<Member>();
            public readonly Dictionary<Guid, TaskCompletionSource<bool>> PendingViewers = new Dictionary<Guid, TaskCompletionSource<bool>>();
            public readonly List<ParticipantConnection> Participants = new List<ParticipantConnection>();
            public DateTime StartedAt = DateTime.UtcNow;

            public IEnumerable<Member> Members => Sharer == null ? Viewers : Viewers.Prepend(Sharer);
        }

        public static readonly TimeSpan KeepAliveInterval = TimeSpan.FromSeconds(5);
        private static readonly TimeSpan PasswordValidationTimeout = TimeSpan.FromSeconds(10);

        private readonly Dictionary<string, Room> rooms = new Dictionary<string, Room>();
        private readonly List<Member> members = new List<Member>();
        private X509Certificate2 certificate;
        private TcpListener listener;
        private Timer keepAliveTimer;

        public int Port { get; private set; }

        /// <summary>
        /// Where the sessions of closed rooms are reported (the central API stand-in), if set.
        /// </summary>
        public string ApiBaseUrl { get; set; }

        /// <summary>
        /// False makes the relay silent, as a relay that stopped answering.
        /// </summary>
        public bool SendKeepAlives { get; set; } = true;

        public Action<string> Log { get; set; }

        public static RelayServerStub Start(int port = 0)
        {
            var relay = new RelayServerStub { certificate = LocalCertificate.CreateForLocalhost() };
            relay.listener = new TcpListener(IPAddress.Loopback, port);
            relay.listener.Start();
            relay.Port = ((IPEndPoint)relay.listener.LocalEndpoint).Port;
            new Thread(relay.Accept) { IsBackground = true, Name = "Relay stand-in" }.Start();
            relay.keepAliveTimer = new Timer(_ => relay.SendKeepAlive(), null, KeepAliveInterval, KeepAliveInterval);
            return relay;
        }

        public void Dispose()
        {
            keepAliveTimer.Dispose();
            listener.Stop();
            DropConnections();
        }

        /// <summary>
        /// Closes every client connection, as a relay that restarts.
        /// </summary>
        public void DropConnections()
        {
            lock (members)
            {
                members.ForEach(member => member.Client.Close());
            }
        }

        private void SendKeepAlive()
        {
            if (!SendKeepAlives)
            {
                return;
            }

            lock (members)
            {
                members.ForEach(member => member.Send(new UnattendedKeepAliveMessage()));
            }
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    var client = listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true, Name = "Relay stand-in client" }.Start();
                }
            }
            catch (SocketException)
            {
                // Stopped.
            }
        }

        private static byte[] Read(SslStream stream)
        {
            var rawMessage = GenericMessage.Read(stream, out int bytesRead, (content, args) => { });
            return bytesRead < GenericMessage.CommonHeaderLength ? null : rawMessage;
        }

        private void Serve(TcpClient client)
        {
            Member member = null;
            var stream = new SslStream(client.GetStream(), false);
            try
            {
                stream.AuthenticateAsServer(certificate, false, SslProtocols.Tls12, false);
                var rawMessage = Read(stream);
                if (rawMessage == null || !GenericMessage.TryParse(rawMessage, stream, rawMessage.Length, out var message))
                {
                    return;
                }

                member = new Member { Client = client, Stream = stream };
                if (!Admit(member, message))
                {
                    member = null;
                    return;
                }

                while ((rawMessage = Read(stream)) != null)
                {
                    Handle(member, rawMessage);
                }
            }
            catch (Exception e)
            {
                Log?.Invoke($"Connection ended: {e.Message}");
            }
            finally
            {
                if (member != null)
                {
                    Leave(member);
                }

                client.Close();
            }
        }

        private bool Admit(Member member, GenericMessage message)
        {
            Room room;
            switch (message)
            {
                case SharerConnectionMessage sharer:
                    member.Name = sharer.DisplayName;
                    member.UserId = sharer.UserId;
                    lock (rooms)
                    {
                        if (!rooms.TryGetValue(sharer.RoomId, out room))
                        {
                            room = rooms[sharer.RoomId] = new Room { Id = sharer.RoomId };
                        }

                        if (room.Sharer != null)
                        {
                            member.Send(new CannotConnectMessage(CannotConnectReason.SharerAlreadyExist));
                            return false;
                        }

                        room.Sharer = member;
                    }

                    break;

                case ViewerConnectionMessage viewer:
                    member.Name = viewer.Username;
                    member.UserId = viewer.UserId;
                    var validation = new TaskCompletionSource<bool>();
                    var validationId = Guid.NewGuid();
                    lock (rooms)
                    {
                        if (!rooms.TryGetValue(viewer.RoomId, out room) || room.Sharer == null)
                        {
                            member.Send(new CannotConnectMessage(CannotConnectReason.SharerIsNotConnected));
                            return false;
                        }

                        room.PendingViewers[validationId] = validation;
                        room.Sharer.Send(new ValidatePasswordMessage(false, false, validationId, viewer.Password));
                    }

                    var isValid = validation.Task.Wait(PasswordValidationTimeout) && validation.Task.Result;
                    lock (rooms)
                    {
                        room.PendingViewers.Remove(validationId);
                        if (!isValid || room.Sharer == null)
                        {
                            member.Send(new CannotConnectMessage(isValid ? CannotConnectReason.SharerIsNotConnected : CannotConnectReason.InvalidPassword));
                            return false;
                        }

                        room.Viewers.Add(member);
                    }

                    break;

                default:
                    return false;
            }

            member.Room = room;
            lock (members)
            {
                members.Add(member);
            }

            Log?.Invoke($"{member.Name} joined room {room.Id}");
            Broadcast(member, new ChatMessage("RELAY", $"{member.Name} JOINED"));
            return true;
        }

        private void Handle(Member member, byte[] rawMessage)
        {
            var room = member.Room;
            switch (GenericMessage.ParseMessageType(rawMessage))
            {
                case MessageType.GetRoomUsernames:
                    List<string> names;
                    lock (rooms)
                    {
                        names = room.Members.Select(m => m.Name).ToList();
                    }

                    member.Send(new GetRoomUsernamesMessage(GetRoomUsernamesReason.UpdateRoomUserList, names));
                    return;

                case MessageType.ValidatePassword when member == room.Sharer:
                    var answer = (ValidatePasswordMessage)ValidatePasswordMessage.GetMessage(rawMessage);
                    lock (rooms)
                    {
                        if (answer.isValidationAnswer && room.PendingViewers.TryGetValue(answer.UniqueId, out var validation))
                        {
                            validation.TrySetResult(answer.IsValidPassword);
                        }
                    }

                    return;
            }

            Broadcast(member, rawMessage);
        }

        private void Broadcast(Member sender, GenericMessage message)
        {
            Broadcast(sender, message.GetRawMessage());
        }

        private void Broadcast(Member sender, byte[] rawMessage)
        {
            List<Member> others;
            lock (rooms)
            {
                others = sender.Room.Members.Where(m => m != sender).ToList();
            }

            others.ForEach(other => other.Send(rawMessage));
        }

        private void Leave(Member member)
        {
            var room = member.Room;
            lock (members)
            {
                members.Remove(member);
            }

            bool isRoomEmpty;
            lock (rooms)
            {
                room.Participants.Add(new ParticipantConnection
                {
                    UserId = member.UserId,
                    Username = member.Name,
                    ConnectedAt = member.ConnectedAt,
                    DisconnectedAt = DateTime.UtcNow,
                    Duration = (DateTime.UtcNow - member.ConnectedAt).TotalMinutes
                });
                if (room.Sharer == member)
                {
                    room.Sharer = null;
                    room.Viewers.ForEach(viewer => viewer.Send(new SharerHasLeftMessage(false)));
                }
                else if (room.Viewers.Remove(member) && room.Viewers.Count == 0)
                {
                    room.Sharer?.Send(new NoViewerLeftRelayMessage());
                }

                isRoomEmpty = !room.Members.Any();
                if (isRoomEmpty && rooms.TryGetValue(room.Id, out var current) && current == room)
                {
                    rooms.Remove(room.Id);
                }
            }

            Log?.Invoke($"{member.Name} left room {room.Id}");
            Broadcast(member, new ChatMessage("RELAY", $"{member.Name} LEFT"));
            if (isRoomEmpty)
            {
                ReportSession(room);
            }
        }

        /// <summary>
        /// Tells the central API about a closed room in which a viewer took part.
        /// </summary>
        private void ReportSession(Room room)
        {
            if (string.IsNullOrEmpty(ApiBaseUrl) || room.Participants.Count < 2)
            {
                return;
            }

            var endedAt = DateTime.UtcNow;
            var session = new DetailedSession
            {
                RemoteSupportId = room.Id,
                StartedAt = room.StartedAt,
                EndedAt = endedAt,
                Duration = (endedAt - room.StartedAt).TotalMinutes,
                ParticipantConnections = room.Participants
            };
            try
            {
                using var client = new HttpClient();
                client.PostAsync(ApiBaseUrl + "/relay/sessions", new StringContent(JsonConvert.SerializeObject(session), Encoding.UTF8, "application/json")).Result.EnsureSuccessStatusCode();
            }
            catch (Exception e)
            {
                Log?.Invoke($"Cannot report the session of room {room.Id}: {e.Message}");
            }
        }
    }
}
