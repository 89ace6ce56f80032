using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Common.Client.Helpers;
using Common.Client.Messages;
using Common.Client.Models;
using IniParser;
using IniParser.Exceptions;
using IniParser.Model;
using log4net;

namespace Common.Client.Settings
{
    /// <summary>
    /// Global settings at application level
    /// </summary>
    public static class GlobalSettings
    {
        /// <summary>
        /// Directory where settings files are stored
        /// </summary>
        public static string DirectoryPath = "settings";

        /// <summary>
        /// File where settings are stored
        /// </summary>
        public static string FilePath = Path.Combine(DirectoryPath, "global.ini");

        /// <summary>
        /// The <see cref="ILog"/> instance
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(nameof(GlobalSettings));

        /// <summary>
        /// Gets the configuration data of the user
        /// </summary>
        private static IniData Data;

        /// <summary>
        /// Parser that helps us in parsing and saving settings into file
        /// </summary>
        private static FileIniDataParser parser;

        /// <summary>
        /// Indicates if we can save file or not. Saving file should be disabled if application is executed from a mounted volume
        /// </summary>
        public static bool CanSave = true;

        /// <summary>
        /// Action that are called when we need to reload configuration
        /// </summary>
        public static Action<string, IniData> ActionReload = (filePath, data) =>
        {
            // Runs under the file lock and merges the file into the passed data. File values
            // override defaults, and default keys absent from the file remain. Reload relies on
            // Data being filled in place.
            ConcurrencyHelper.ExecuteWithFileLocked(filePath, () =>
            {
                try
                {
                    // Ensure file directory
                    if (!Directory.Exists(DirectoryPath))
                        Directory.CreateDirectory(DirectoryPath);

                    // ActionSave writes with this parser, so ActionReload must have run before the
                    // first save.
                    parser = new FileIniDataParser();

                    // Data = default settings
                    if (File.Exists(filePath))
                    {
                        // Data = default settings + settings in file
                        try
                        {
                            // Read as UTF-16 to match the encoding ActionSave writes.
                            var allData = parser.ReadFile(filePath, Encoding.Unicode);

                            // Merge settings in file with default one.
                            data.Merge(allData);
                        }
                        catch (ParsingException ex)
                        {
                            log.Error($"An error occurred while parsing configuration file: {filePath}", ex);
                            // Rethrown and logged again below, then rethrown once more. Reload
                            // catches it and disables saving.
                            throw;
                        }
                    }
                }
                catch (Exception ex)
                {
                    log.Error($"An error occurred while parsing configuration file: {filePath}", ex);
                    throw;
                }
            });
        };

        /// <summary>
        /// Action that are called when we need to save configuration
        /// </summary>
        public static Action<string, IniData> ActionSave = (filePath, data) =>
        {
            try
            {
                ConcurrencyHelper.ExecuteWithFileLocked(filePath, () =>
                {
                    try
                    {
                        // Save default settings (in case of first configuration) and data in file
                        parser.WriteFile(filePath, data, Encoding.Unicode);
                    }
                    catch (Exception ex)
                    {
                        // Save failures are only logged. Callers are not told, and the in-memory
                        // value stays changed.
                        log.Error("An error occurred while saving global.ini file", ex);
                    }
                });
            }
            catch (Exception ex)
            {
                log.Error("An error occurred while saving global settings", ex);
            }
        };

        /// <summary>
        /// Static constructor
        /// </summary>
        static GlobalSettings()
        {
            // CanSave must be known before Reload, because Reload skips the file when it is false.
            CanSave = IsInApplicationFolder();

            Reload();

            // Runs after Reload so an id already stored in the file is kept. When saving is
            // disabled the file is neither read nor written, so a new id is generated on every
            // start.
            if (string.IsNullOrEmpty(MachineId))
            {
                MachineId = Models.Password.Generate(64, false, true, true);
            }
        }

        /// <summary>
        /// Reloads all properties from the configuration file
        /// </summary>
        public static void Reload()
        {
            try
            {
                // Reset data
                Data = GetDefaultData();

                // In case we cannot save file (CD-ROM, ...) then we don't reload from file
                if (!CanSave)
                {
                    return;
                }

                ActionReload(FilePath, Data);
            }
            catch (Exception ex)
            {
                // A file that could not be read is not overwritten with the defaults.
                log.Error("An error occurred while reloading global settings - settings will not be saved", ex);
                CanSave = false;
            }
        }

        /// <summary>
        /// Check if the application is executed from its folder. It is used to avoid saving file if we are executing application from CD-ROM (ISO cannot be edited)
        /// </summary>
        /// <returns></returns>
        private static bool IsInApplicationFolder()
        {
            // Decided by the current directory, not the executable's location. Any directory
            // outside /Applications/ disables both reading and saving the file.
            var inMount = Regex.IsMatch(Environment.CurrentDirectory, "^/Volumes/");
            var inApplications = Regex.IsMatch(Environment.CurrentDirectory, "^/Applications/");

            return !inMount && inApplications;
        }

        /// <summary>
        /// Gets the default data of the file
        /// </summary>
        /// <returns></returns>
        private static IniData GetDefaultData()
        {
            IniData data = new IniData();

            // Global
            data.Sections.AddSection("Global");
            // Keys are created with empty values, so getters return "" rather than falling back to
            // their own defaults.
            data["Global"].AddKey("Lang", "");
            data["Global"].AddKey("VideoQuality", Enum.GetName(typeof(VideoQualityMessage.VideoQuality), VideoQualityMessage.VideoQuality.Automatic));
            data["Global"].AddKey("AutoUpdate", "yes");
            data["Global"].AddKey("MachineId", "");
            data["Global"].AddKey("SignatureGuid", "");
            data["Global"].AddKey("SignatureKey", "");
            data["Global"].AddKey("LastConnections", "");
            data["Global"].AddKey("LastViewerLocationXRatio", "");
            data["Global"].AddKey("LastViewerLocationYRatio", "");
            data["Global"].AddKey("LastViewerWidthRatio", "");
            data["Global"].AddKey("LastViewerHeightRatio", "");
            data["Global"].AddKey("SharerPassword", "");
            data["Global"].AddKey("EnableP2P", "yes");

            // Unattended
            data.Sections.AddSection("Unattended");
            data["Unattended"].AddKey("Enable", "no");
            data["Unattended"].AddKey("Password", "");
            data["Unattended"].AddKey("StopService", "yes"); // not currently used
            data["Unattended"].AddKey("Is Wakeonlan Enabled", "no");

            // Beta
            data.Sections.AddSection("Beta");

            return data;
        }

        private static void Save()
        {
            // In case we cannot save file (CD-ROM, ...) then we don't try to save
            if (!CanSave)
            {
                return;
            }

            ActionSave(FilePath, Data);
        }

        public static IniData GetData()
        {
            // Returns the live instance. Edits through it are not saved until a setter calls Save,
            // and Reload replaces the instance, leaving held references stale.
            return Data;
        }

        #region Properties

        #region Generic Get/Set methods

        /// <summary>
        /// A missing section or key returns the passed default, "" unless given.
        /// </summary>
        private static string GetValue(string section, string keyName, string result = "")
        {
            if (Data.Sections.ContainsSection(section) && Data[section].ContainsKey(keyName))
            {
                result = Data[section][keyName];
            }

            return result;
        }

        private static void SetValue(string section, string keyName, string value)
        {
            Data[section][keyName] = value;
            Save();
        }
        #endregion

        #region Global settings
        /// <summary>
        /// Unique Id of the machine
        /// </summary>
        public static string MachineId
        {
            get => GetValue("Global", "MachineId");
            set
            {
                // Every setter writes the whole file immediately.
                Data["Global"]["MachineId"] = value;
                Save();
            }
        }

        /// <summary>
        /// Key that permit us to sign our machine id sent to server so we can be sure who we are to server
        /// </summary>
        public static string SignatureKey
        {
            get => GetValue("Global", "SignatureKey");
            set
            {
                Data["Global"]["SignatureKey"] = value;
                Save();
            }
        }

        /// <summary>
        /// Key that permit us to sign our machine id sent to server so we can be sure who we are to server
        /// </summary>
        public static Guid SignatureGuid
        {
            // An empty or unparsable value reads as Guid.Empty.
            get => Guid.TryParse(GetValue("Global", "SignatureGuid"), out Guid result) ? result : Guid.Empty;
            set
            {
                Data["Global"]["SignatureGuid"] = value.ToString();
                Save();
            }
        }

        /// <summary>
        /// The locale
        /// </summary>
        public static string Lang
        {
            get => GetValue("Global", "Lang");
            set
            {
                Data["Global"]["Lang"] = value;
                Save();
            }
        }

        /// <summary>
        /// Automatic updates
        /// </summary>
        public static bool AutoUpdate
        {
            // Only the exact lowercase "yes" counts as true.
            get => string.Equals("yes", GetValue("Global", "AutoUpdate"));
            set
            {
                Data["Global"]["AutoUpdate"] = value ? "yes" : "no";
                Save();
            }
        }

        /// <summary>
        /// Ratio between last viewer window's width and screen size that will be used for the next session
        /// </summary>
        public static float LastViewerWidthRatio
        {
            get
            {
                string value = GetValue("Global", "LastViewerWidthRatio");

                try
                {
                    // Parse and ToString both use the current culture. A value written under one
                    // decimal separator may not parse under another. Empty or unparsable values
                    // return -1.
                    return float.Parse(value);
                }
                catch
                {
                }

                return -1;
            }
            set
            {
                Data["Global"]["LastViewerWidthRatio"] = value.ToString();
                Save();
            }
        }

        /// <summary>
        /// Ratio between last viewer window's height and screen size that will be used for the next session
        /// </summary>
        public static float LastViewerHeightRatio
        {
            get
            {
                string value = GetValue("Global", "LastViewerHeightRatio");

                try
                {
                    return float.Parse(value);
                }
                catch
                {
                }

                return -1;
            }
            set
            {
                Data["Global"]["LastViewerHeightRatio"] = value.ToString();
                Save();
            }
        }

        /// <summary>
        /// Ratio between last viewer window's X location and screen width that will be used for the next session
        /// </summary>
        public static float LastViewerLocationXRatio
        {
            get
            {
                string value = GetValue("Global", "LastViewerLocationXRatio");

                try
                {
                    return float.Parse(value);
                }
                catch
                {
                }

                return -1;
            }
            set
            {
                Data["Global"]["LastViewerLocationXRatio"] = value.ToString();
                Save();
            }
        }

        /// <summary>
        /// Ratio between last viewer window's Y location and screen height that will be used for the next session
        /// </summary>
        public static float LastViewerLocationYRatio
        {
            get
            {
                string value = GetValue("Global", "LastViewerLocationYRatio");

                try
                {
                    return float.Parse(value);
                }
                catch
                {
                }

                return -1;
            }
            set
            {
                Data["Global"]["LastViewerLocationYRatio"] = value.ToString();
                Save();
            }
        }

        /// <summary>
        /// Gets or sets a value indicatic if the menu is expanded or not
        /// </summary>
        public static bool ExpandedMenu
        {
            get => string.Equals("yes", GetValue("Global", "ExpandedMenu"));
            set
            {
                Data["Global"]["ExpandedMenu"] = value ? "yes" : "no";
                Save();
            }
        }

        /// <summary>
        /// Quality of the video image sent
        /// </summary>
        public static VideoQualityMessage.VideoQuality VideoQuality
        {
            // Reads Data directly and parses case-sensitively. A name that is not in the enum
            // throws instead of falling back.
            get => (VideoQualityMessage.VideoQuality)Enum.Parse(typeof(VideoQualityMessage.VideoQuality), Data["Global"]["VideoQuality"]);
            set
            {
                Data["Global"]["VideoQuality"] = Enum.GetName(typeof(VideoQualityMessage.VideoQuality), value);
                Save();
            }
        }

        /// <summary>
        /// Contains last connection addresses
        /// </summary>
        public static string LastConnections
        {
            get => GetValue("Global", "LastConnections");
            set
            {
                Data["Global"]["LastConnections"] = value;
                Save();
            }
        }

        /// <summary>
        /// Gets or sets the password of the sharer
        /// </summary>
        public static string SharerPassword
        {
            get
            {
                var value = GetValue("Global", "SharerPassword");

                if (string.IsNullOrEmpty(value))
                {
                    return string.Empty;
                }

                // MachineId is the key material. Changing it makes stored passwords undecryptable.
                return SecretHelper.UnattendedPassword.DecryptString(MachineId, value);
            }
            set
            {
                Data["Global"]["SharerPassword"] = SecretHelper.UnattendedPassword.EncryptString(MachineId, value);
                Save();
            }
        }

        /// <summary>
        /// Gets or sets the EnableP2P state
        /// </summary>
        public static bool EnableP2P
        {
            get => string.Equals("yes", GetValue("Global", "EnableP2P"));
            set
            {
                Data["Global"]["EnableP2P"] = value ? "yes" : "no";
                Save();
            }
        }

        public static string RecordingDirectory
        {
            get
            {
                // This key has no default entry. The desktop fallback is returned but never
                // written to the file.
                string directory = GetValue("Global", "Recorded sessions");
                if (string.IsNullOrEmpty(directory))
                {
                    // the default location for all recordings
                    return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Remote Support");
                }

                return directory;
            }
            set
            {
                Data["Global"]["Recorded sessions"] = value;
                Save();
            }
        }
        #endregion

        #region Unattended settings
        public static class Unattended
        {

            /// <summary>
            /// Enable/Disable unattended mode
            /// </summary>
            public static bool Enable
            {
                get => string.Equals("yes", GetValue("Unattended", "Enable"));
                set
                {
                    Data["Unattended"]["Enable"] = value ? "yes" : "no";
                    Save();
                }
            }

            /// <summary>
            /// Enable/Disable wake on lan
            /// </summary>
            public static bool IsWakeOnLanEnabled
            {
                get => string.Equals("yes", GetValue("Unattended", "Is Wakeonlan Enabled"));
                set
                {
                    Data["Unattended"]["Is Wakeonlan Enabled"] = value ? "yes" : "no";
                    Save();
                }
            }

            /// <summary>
            /// Password used to connect using unattended feature
            /// </summary>
            public static string Password
            {
                get
                {
                    var value = GetValue("Unattended", "Password");

                    if (string.IsNullOrEmpty(value))
                    {
                        return string.Empty;
                    }

                    return SecretHelper.UnattendedPassword.DecryptString(MachineId, value);
                }
                set
                {
                    Data["Unattended"]["Password"] = SecretHelper.UnattendedPassword.EncryptString(MachineId, value);
                    Save();
                }
            }

            /// <summary>
            /// Validates if the provided password is equal to the unattended password
            /// </summary>
            /// <param name="password">Password to validate</param>
            /// <returns>TRUE if the provided password is the unattended password; otherwise FALSE</returns>
            public static bool ValidatePassword(string password)
            {
                // Disabled mode rejects before any decryption is attempted.
                if (!Enable)
                {
                    return false;
                }

                if (string.IsNullOrEmpty(password))
                {
                    log.Error($"Cannot validate password as the provided password is empty");
                    return false;
                }

                // Each access of Password decrypts the stored value again.
                if (string.IsNullOrEmpty(Password))
                {
                    log.Error($"Cannot validate password as the unattended password is not set");
                    return false;
                }

                // Ordinal, case-sensitive comparison.
                return Password.Equals(password);
            }
        }
        #endregion
        #endregion
    }
}
