using System;
using System.IO;
using System.Net;
using System.Net.Http;
using log4net;

namespace Common.Client
{
    public static class Product
    {
        private static readonly ILog log = LogManager.GetLogger("Product");

        /// <summary>
        /// Mutable; its value decides IsRebranded and so which Windows URLs are used, and it
        /// replaces %PRODUCT% in translated strings.
        /// </summary>
        public static string Name = "MelvoVo Remote Support";
        public static object Logo = null;
        public static string LogoPath = string.Empty;
        public static string Subtitle = "";

        internal const string DigitalRiverRegistryKey = @"HKEY_CURRENT_USER\Software\Digital River";
        /// <summary>
        /// Registry path nested under the key above.
        /// </summary>
        internal const string RemoteSupportRegistryKey = DigitalRiverRegistryKey + @"\RemoteSupport";
        public static readonly string DefaultUrlBuyNow = "https://melvovo.net/pricing/remote-support";
        /// <summary>
        /// Starts as the default purchase URL and can be reassigned at run time.
        /// </summary>
        public static string UrlBuyNow = DefaultUrlBuyNow;

        public static bool isMelvoVoSupport = false;

        public static OperatingSystemName OSName = OperatingSystemName.Windows;

        public static readonly int TrialDurationDays = 15;

        /// <summary>
        /// OSName starts as the system the program runs on: MacOs on macOS, else Windows.
        /// </summary>
        static Product()
        {
            OSName = OperatingSystem.IsMacOS() ? OperatingSystemName.MacOs : OperatingSystemName.Windows;
            // In the executable's folder, whatever the working directory.
            RemoteSupportVersionTextFilePath = Path.Combine(AppContext.BaseDirectory, "RemoteSupport-version.txt");
        }

        /// <summary>
        /// True when the product name no longer contains "melvovo" in any letter case.
        /// </summary>
        public static bool IsRebranded
        {
            get
            {
                return Name.IndexOf("melvovo", StringComparison.InvariantCultureIgnoreCase) == -1;
            }
        }

        internal static string Protocol
        {
            get
            {
                string protocol = "http://";
                // Reading this property changes the process-wide ServicePointManager setting;
                // versions above 6.1 first try adding TLS 1.2 to the protocols already enabled.
                if (Environment.OSVersion.Version.Major > 6 || Environment.OSVersion.Version.Major == 6 && Environment.OSVersion.Version.Minor > 1)
                {
                    try
                    {
                        ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                        protocol = "https://";
                    }
                    catch (NotSupportedException)
                    {
                    }
                }
                if (protocol == "http://")
                {
                    try
                    {
                        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                        protocol = "https://";
                    }
                    catch (NotSupportedException)
                    {
                    }
                }
                return protocol;
            }
        }

        public static string LatestVersionAvailable
        {
            get
            {
                string url = string.Empty;
                switch (OSName)
                {
                    case OperatingSystemName.Android:
                        url = Api.BaseUrl + "/client/android/version";
                        break;
                    case OperatingSystemName.MacOs:
                        url = Api.BaseUrl + "/client/macos/version";
                        break;
                    case OperatingSystemName.Windows:
                        // Rebranded builds ask the generic Windows endpoint, the others the
                        // melvovo-windows one.
                        if (IsRebranded)
                        {
                            url = Api.BaseUrl + "/client/windows/version";
                        }
                        else
                        {
                            url = Api.BaseUrl + "/client/melvovo-windows/version";
                        }

                        break;
                    default:
                        throw new PlatformNotSupportedException();
                }
                var uriV = new Uri(url);
                try
                {
                    using (var client = new HttpClient())
                    {
                        client.Timeout = TimeSpan.FromSeconds(20);
                        // Blocks on the async call; surrounding CR/LF are stripped so the text
                        // parses as a version.
                        return client.GetStringAsync(uriV).Result.Trim('\r', '\n');
                    }
                }
                catch (Exception e)
                {
                    log.Error("An error occurred while trying to fetch latest version available", e);
                    return "0.0.0.0";
                }
            }
        }

        public static string MinimumVersionRequired
        {
            get
            {
                string url = string.Empty;
                // Only Android has a minimum-version endpoint; every other OS throws, which
                // IsUpdateRequired catches and reports as false.
                if (OSName == OperatingSystemName.Android)
                {
                    url = Api.BaseUrl + "/client/android/version/minimum";
                }
                else
                {
                    throw new PlatformNotSupportedException();
                }

                var uriV = new Uri(url);
                try
                {
                    using (var client = new HttpClient())
                    {
                        client.Timeout = TimeSpan.FromSeconds(20);
                        return client.GetStringAsync(uriV).Result.Trim('\r', '\n');
                    }
                }
                catch (Exception e)
                {
                    log.Error("An error occurred while trying to fetch minimum required version", e);
                    return "0.0.0.0";
                }
            }
        }

        public static string DownloadUrl
        {
            get
            {
                // Android is not handled here and throws PlatformNotSupportedException.
                string downloadUrl = string.Empty;
                switch (OSName)
                {
                    case OperatingSystemName.Windows:
                    {
                        if (IsRebranded)
                        {
                            downloadUrl = Api.BaseUrl + "/client/windows";
                        }
                        else
                        {
                            downloadUrl = Api.BaseUrl + "/client/melvovo-windows";
                        }
                    }
                        break;
                    case OperatingSystemName.MacOs:
                        downloadUrl = Api.BaseUrl + "/client/macos";
                        break;
                    default:
                        throw new PlatformNotSupportedException();

                }

                return downloadUrl;
            }
        }

        private static string RemoteSupportVersionTextFilePath;

        public static string CurrentVersion
        {
            get
            {
                string version = "0.0.0.0";
                if (File.Exists(RemoteSupportVersionTextFilePath))
                {
                    try
                    {
                        version = File.ReadAllText(RemoteSupportVersionTextFilePath).Trim('\r', '\n');
                    }
                    catch (Exception e)
                    {
                        log.Error("An error occurred while reading RemoteSupport version from file", e);
                    }
                }

                return version;
            }
        }

        public static bool IsUpdateNeeded(out string latestVersionAvailable)
        {
            latestVersionAvailable = string.Empty;

            try
            {
                latestVersionAvailable = LatestVersionAvailable;

                var currentClientVersion = CurrentVersion;
                log.Debug("Current client version: " + currentClientVersion);
                log.Debug("Latest client version available: " + latestVersionAvailable);

                return !string.IsNullOrEmpty(latestVersionAvailable) &&
                       !string.IsNullOrEmpty(currentClientVersion) &&
                       new Version(currentClientVersion) < new Version(latestVersionAvailable);
            }
            catch (Exception e)
            {
                log.Error("Failed to check for updates", e);
                // On failure no update is reported; the out value keeps whatever was fetched
                // before the failure.
                return false;
            }
        }

        public static bool IsUpdateRequired(out string minimumVersionRequired)
        {
            minimumVersionRequired = string.Empty;

            try
            {
                minimumVersionRequired = MinimumVersionRequired;

                var currentClientVersion = CurrentVersion;
                log.Debug("Current client version: " + currentClientVersion);
                log.Debug("Minimum client version required: " + minimumVersionRequired);

                // Same comparison as IsUpdateNeeded, made against the minimum instead of the
                // latest version.
                return !string.IsNullOrEmpty(minimumVersionRequired) &&
                       !string.IsNullOrEmpty(currentClientVersion) &&
                       new Version(currentClientVersion) < new Version(minimumVersionRequired);
            }
            catch (Exception e)
            {
                // On systems other than Android, MinimumVersionRequired throws, so this returns
                // false with an empty out value.
                log.Error("Failed to check for updates", e);
                return false;
            }
        }
    }
}
