using log4net;
using System;

namespace Common.Client.Models
{
    public class CommandLineArguments
    {
        public string[] Arguments { get; private set; }

        public bool IsUpdate;
        public string UpdateDestinationFolder { get; private set; } = string.Empty;

        public bool IsOem;
        /// <summary>
        /// True when any of the unattended, wake-on-LAN, unattended password, computer name, owner
        /// email or folder name options was accepted; update, connection and the other options
        /// leave it unchanged.
        /// </summary>
        public bool IsClientConfiguration { get; private set; }

        public bool IsUpdateUnattendedService;

        public string IdToConnectTo = string.Empty;

        /// <summary>
        /// Stays 0 unless "-wait" is followed by a value that int.TryParse accepts.
        /// </summary>
        public int WaitForPid { get; private set; }

        public string PasswordToUseToConnectTo = string.Empty;

        public ConnectionInfo Info;

        public bool ForceLiteMode;

        public string UnattendedPassword = string.Empty;

        public string ComputerName = string.Empty;

        public string FolderName = string.Empty;

        public string OwnerEmail = string.Empty;

        public bool EnableUnattended;

        /// <summary>
        /// Null means neither wake-on-LAN switch was given; when both appear the later one wins, so
        /// "/enable-wakeonlan /disable-wakeonlan" leaves false.
        /// </summary>
        public bool? EnableWakeOnLan;

        public bool UpdateChecked;

        public string ApiHostname = string.Empty;

        public CommandLineArguments(string[] args)
        {
            // Must be assigned before ParseArguments runs, because parsing reads this array
            // directly.
            Arguments = args;
            ParseArguments();
        }

        private void ParseArguments()
        {
            for (int i = 0; i < Arguments.Length; i++)
            {
                string argument = Arguments[i].ToLowerInvariant();

                if (string.IsNullOrEmpty(argument)) continue;

                // TryParse receives the whole array, not just this token: it reads the URI from
                // the first element and an optional display name from the second. If it fails, the
                // token falls through to the switch and ends up logged as an invalid argument.
                if (argument.StartsWith("remotesupport://") && ConnectionInfo.TryParse(Arguments, out Info))
                {
                    // A parsed URI is accepted only for the unattended-sharer role; any other
                    // role, including Undefined from unknown role text, aborts construction with
                    // an ApplicationException.
                    if (!Info.Role.Equals(ConnectionInfo.ConnectionRole.UnattendedSharer))
                    {
                        throw new ApplicationException("Arguments used are invalid: " + Arguments[i]);
                    }
                    continue;
                }

                switch (argument)
                {
                    case "/enable-unattended":
                        EnableUnattended = true;
                        IsClientConfiguration = true;
                        break;

                    case "/enable-wakeonlan":
                        EnableWakeOnLan = true;
                        IsClientConfiguration = true;
                        break;

                    case "/disable-wakeonlan":
                        EnableWakeOnLan = false;
                        IsClientConfiguration = true;
                        break;

                    // Value options share one pattern: the next token is consumed (i++) only when
                    // it exists and is non-empty. If this switch is the last token, nothing is set
                    // and the loop ends; if the next token is empty, it stays in place and is
                    // skipped by the empty check on the following pass.
                    case "/unattended-password":
                        if (Arguments.Length > i + 1)
                        {
                            string password = Arguments[i + 1];
                            if (password != null && !string.IsNullOrEmpty(password))
                            {
                                UnattendedPassword = password;
                                i++;
                                IsClientConfiguration = true;
                            }
                        }
                        break;

                    case "/computer-name":
                        if (Arguments.Length > i + 1)
                        {
                            string computerName = Arguments[i + 1];
                            if (computerName != null && !string.IsNullOrEmpty(computerName))
                            {
                                ComputerName = computerName;
                                i++;
                                IsClientConfiguration = true;
                            }
                        }
                        break;

                    case "/owner-email":
                        if (Arguments.Length > i + 1)
                        {
                            string email = Arguments[i + 1];
                            if (email != null && !string.IsNullOrEmpty(email))
                            {
                                OwnerEmail = email;
                                i++;
                                IsClientConfiguration = true;
                            }
                        }
                        break;

                    case "/folder-name":
                        if (Arguments.Length > i + 1)
                        {
                            string folderName = Arguments[i + 1];
                            if (folderName != null && !string.IsNullOrEmpty(folderName))
                            {
                                FolderName = folderName;
                                i++;
                                IsClientConfiguration = true;
                            }
                        }
                        break;

                    // Both the slash and the dash spelling are accepted, as for "/oem".
                    case "/update":
                    case "-update":
                        IsUpdate = true;
                        break;

                    case "/oem":
                    case "-oem":
                        IsOem = true;
                        break;

                    // "-wait 1234" sets WaitForPid to 1234 and skips the number; a non-numeric
                    // value such as "-wait x" leaves 0, and "x" is then read as its own argument
                    // and lands in the default branch.
                    case "-wait":
                        if (Arguments.Length > i + 1)
                        {
                            string waitPidString = Arguments[i + 1];
                            if (waitPidString != null && int.TryParse(waitPidString, out int waitedPid))
                            {
                                WaitForPid = waitedPid;
                                i++;
                            }
                        }
                        break;

                    // Only the dash form is matched; the folder keeps its original case because it
                    // is read from Arguments, not from the lower-cased copy.
                    case "-destinationfolder":
                        if (Arguments.Length > i + 1)
                        {
                            string destinationFolder = Arguments[i + 1];
                            if (destinationFolder != null && !string.IsNullOrEmpty(destinationFolder))
                            {
                                UpdateDestinationFolder = destinationFolder;
                                i++;
                            }
                        }
                        break;

                    case "/lite":
                        ForceLiteMode = true;
                        break;

                    case "/support":
                        Product.isMelvoVoSupport = true;
                        break;

                    // Two spellings set the same flag.
                    case "/update-unattended-service":
                    case "/install":
                        IsUpdateUnattendedService = true;
                        break;

                    // The id and password stored here are kept apart from anything parsed into
                    // Info.
                    case "/id":
                        if (Arguments.Length > i + 1)
                        {
                            string idToConnectTo = Arguments[i + 1];
                            if (idToConnectTo != null && !string.IsNullOrEmpty(idToConnectTo))
                            {
                                IdToConnectTo = idToConnectTo;
                                i++;
                            }
                        }
                        break;

                    case "/password":
                        if (Arguments.Length > i + 1)
                        {
                            string pwdToUseToConnectTo = Arguments[i + 1];
                            if (pwdToUseToConnectTo != null && !string.IsNullOrEmpty(pwdToUseToConnectTo))
                            {
                                PasswordToUseToConnectTo = pwdToUseToConnectTo;
                                i++;
                            }
                        }
                        break;

                    case "/update-checked":
                        UpdateChecked = true;
                        break;

                    case "/setapihostname":
                        if (Arguments.Length > i + 1)
                        {
                            string apiHostname = Arguments[i + 1];
                            if (apiHostname != null && !string.IsNullOrEmpty(apiHostname))
                            {
                                ApiHostname = apiHostname;
                                i++;
                            }
                        }
                        break;

                    // Unknown tokens neither stop parsing nor throw; they are written to the debug
                    // log in lower case.
                    default:
                        log.Debug($"Invalid argument: {argument}");
                        break;
                }
            }
        }

        private static readonly ILog log = LogManager.GetLogger(nameof(CommandLineArguments));
    }
}
