using System;
using System.Diagnostics;
using log4net;

namespace Common.Client.Models
{
    public class ConnectionInfo
    {
        public enum ConnectionRole : byte
        {
            Viewer = 0,
            Sharer = 1,
            Unattended = 2,
            UnattendedSharer = 3,
            CommandSender = 4,
            Undefined = 255
        };

        private const string Protocol = "remotesupport";
        private static readonly ILog log = LogManager.GetLogger(nameof(ConnectionInfo));
        private static readonly string computerName = System.Environment.MachineName;
        private ConnectionRole role;
        private string relayHostname;
        private string roomId;
        private string displayName;
        private int port;
        private int userId;
        private string password;

        /// <summary>
        /// Matching is exact and case-sensitive: "share", "view", "share-unattended" and
        /// "send-command" map to a role, and anything else, including "View", gives Undefined. The
        /// Unattended value is never produced here.
        /// </summary>
        public static ConnectionRole GetRole(string roleArgument)
        {
            ConnectionRole role = ConnectionRole.Undefined;

            switch (roleArgument)
            {
                case "share":
                    role = ConnectionRole.Sharer;
                    break;
                case "view":
                    role = ConnectionRole.Viewer;
                    break;
                case "share-unattended":
                    role = ConnectionRole.UnattendedSharer;
                    break;
                case "send-command":
                    role = ConnectionRole.CommandSender;
                    break;
            }

            return role;
        }

        /// <summary>
        /// True only for Sharer and UnattendedSharer.
        /// </summary>
        public static bool IsSharerRole(ConnectionRole role)
        {
            return ConnectionRole.Sharer.Equals(role) || ConnectionRole.UnattendedSharer.Equals(role);
        }

        /// <summary>
        /// Defaults that stay in place when the URI leaves a part out: host "localhost", port 443,
        /// empty room, and the current OS user name as display name. Password returns null until
        /// its setter runs.
        /// </summary>
        public ConnectionInfo()
        {
            role = ConnectionRole.Undefined;
            relayHostname = "localhost";
            roomId = "";
            port = 443;
            displayName = Environment.UserName;
        }

        public ConnectionRole Role
        {
            get { return role; }
            set
            {
                this.role = value;
                log.Debug("Role: " + Enum.GetName(typeof(ConnectionRole), value));
            }
        }

        public string RelayHostname
        {
            get { return relayHostname; }
            set
            {
                // Null or empty values are rejected with ArgumentException; RoomId and DisplayName
                // apply the same rule.
                if (string.IsNullOrEmpty(value))
                {
                    throw new ArgumentException("Relay hostname is null or empty");
                }
                relayHostname = value;
                log.Debug("Relay Hostname: " + value);
            }
        }

        public string RoomId
        {
            get { return roomId; }
            set
            {
                if (string.IsNullOrEmpty(value))
                {
                    throw new ArgumentException("room id is null or empty");
                }
                roomId = value;
                log.Debug("Room ID: " + value);
            }
        }

        public string DisplayName
        {
            get { return displayName; }
            set
            {

                if (string.IsNullOrEmpty(value))
                {
                    throw new ArgumentException("displayName is null or empty");
                }
                displayName = value;
                log.Debug("Display Name: " + value);
            }
        }

        public string ComputerSurname { get; set; }

        public string Password
        {
            get
            {
                return password;
            }
            set
            {
                // Null is stored as an empty string, so after any assignment the getter never
                // returns null.
                password = (value == null) ? string.Empty : value;
            }
        }

        /// <summary>
        /// Read once from the machine name when the type is first used, and shared by every
        /// instance.
        /// </summary>
        public string ComputerName => computerName;

        public int Port
        {
            get { return port; }
            set
            {
                port = value;
                log.Debug("Port: " + value);
            }
        }

        public bool IsFreshdeskSet { get; set; } = false;

        public int UserId
        {
            get { return userId; }
            set
            {
                userId = value;
                log.Debug("User ID: " + value);
            }
        }

        public static bool TryParse(string[] args, out ConnectionInfo info)
        {
            // Created before any check, so callers get a non-null object holding defaults even
            // when the result is false.
            info = new ConnectionInfo();
            try
            {
                log.Debug("Number of arguments provided: " + args.Length);
                // An empty array, or a first element starting with '/', yields false before
                // anything is parsed, so option-style arguments never reach the URI split.
                if (args.Length == 0)
                {
                    log.Debug("No program argument provided.");
                    return false;
                }

                // Ignore special argument
                if (args.Length != 0 && args[0].StartsWith("/"))
                {
                    log.Debug("Special argument detected - do not parse");
                    return false;
                }

                if (args.Length > 1)
                {
                    // The second argument goes through the validating setter, so an empty string
                    // throws, is caught below, and makes the whole parse fail.
                    info.DisplayName = args[1];
                }

                log.Debug("Received parameters: " + args[0]);

                // Drops Protocol.Length + 3 = 16 characters, the length of the scheme plus "://",
                // then splits the rest on '/': "h:8443/view/r1" gives three parts.
                string[] parameters = args[0].Substring(Protocol.Length + 3).Split('/');

                // Only three parts (host, role, room) or five (with the user id at index 3) are
                // accepted; four or six parts return false.
                if (parameters.Length != 3 && parameters.Length != 5)
                {
                    log.Debug("Provided parameters length is unexpected: " + parameters.Length);
                    return false;
                }

                if (string.IsNullOrEmpty(parameters[0]))
                {
                    log.Debug("Provided relay URL is null or empty");
                    return false;
                }

                if (string.IsNullOrEmpty(parameters[1]))
                {
                    log.Debug("Provided connection type is null or empty");
                    return false;
                }

                if (string.IsNullOrEmpty(parameters[2]))
                {
                    log.Debug("Provided room ID is null or empty");
                    return false;
                }

                string[] hostnameParameters = parameters[0].Split(':');

                // The port replaces the default only when the host part holds exactly one colon
                // followed by a number, as in "h:8443". "h:x", or a host with no colon, is stored
                // whole as the hostname and keeps port 443.
                if (hostnameParameters.Length.Equals(2) && int.TryParse(hostnameParameters[1], out int port))
                {
                    info.relayHostname = hostnameParameters[0];
                    info.port = port;
                }
                else
                {
                    info.relayHostname = parameters[0];
                }

                // userId parameter is optional
                if (parameters.Length > 3 && !string.IsNullOrEmpty(parameters[3]) && int.TryParse(parameters[3], out int userId))
                {
                    info.userId = userId;
                }

                // The role text is the second part; unknown text gives Undefined, and the parse
                // still returns true.
                info.role = GetRole(parameters[1]);
                if (ConnectionRole.UnattendedSharer.Equals(info.role))
                {
                    // For unattended sharing, the display name becomes the machine name plus the
                    // process session id, e.g. "PC1#2", replacing any name taken from the second
                    // argument.
                    info.DisplayName = $"{computerName}#{Process.GetCurrentProcess().SessionId}";
                }
                info.roomId = parameters[2];

                log.Debug("Parsed Relay Hostname: " + info.relayHostname);
                log.Debug("Parsed Role: " + Enum.GetName(typeof(ConnectionRole), info.role));
                log.Debug("Parsed Room ID: " + info.roomId);

                return true;
            }
            catch(Exception e)
            {
                // Exceptions from the setters, or from Substring on a first argument shorter than
                // 16 characters, end here and yield false.
                log.Error("An error occurred while parsing parameters", e);
            }

            return false;
        }
    }
}
