/*
 * Parses sharer information given as INI text into a list of named sections of key/value pairs.
 * The text is written to a temporary file and read back with IniParser. Each value is expanded
 * through SharerInfoParamParser.TryCompute before it is stored, and the temporary file is deleted
 * on both success and failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Common.Client.Interfaces;
using IniParser;
using log4net;

namespace Common.Client.Models
{
    public class SharerInfo
    {
        private static readonly ILog log = LogManager.GetLogger("SharerInfoParser");
        /// <summary>
        /// A bare random name with no folder, so the temporary file is created in the current
        /// working directory.
        /// </summary>
        public string fileName = Path.GetRandomFileName();
        /// <summary>
        /// Stays null for null or empty input. After a parse error it holds only the sections read
        /// before the error.
        /// </summary>
        public List<SharerInfoSection> sharerInfoSections;

        public SharerInfo(string sharerInfo, ISystemInfoHelper systemInfoHelper = null)
        {
            if (string.IsNullOrEmpty(sharerInfo))
            {
                return;
            }

            try
            {
                sharerInfoSections = new List<SharerInfoSection>();
                // Written and read back as UTF-16 (Encoding.Unicode), so both calls must use the
                // same encoding.
                File.WriteAllText(fileName, sharerInfo, Encoding.Unicode);

                var sectionReader = new FileIniDataParser();
                var sharerInfoIniData = sectionReader.ReadFile(fileName, Encoding.Unicode);
                foreach (var iniSection in sharerInfoIniData.Sections)
                {
                    // Sections with an empty name are skipped, and so are keys with an empty name
                    // below.
                    if (string.IsNullOrEmpty(iniSection.SectionName))
                    {
                        continue;
                    }

                    var tmpSection = new SharerInfoSection {Name = iniSection.SectionName};
                    tmpSection.SharerInfoSectionParam =
                        new List<KeyValuePair<string, string>>();
                    foreach (var iniParam in iniSection.Keys)
                    {
                        if (string.IsNullOrEmpty(iniParam.KeyName))
                        {
                            continue;
                        }

                        // The computed string is stored even when TryCompute reports failure, and
                        // the list of invalid parameters is discarded.
                        SharerInfoParamParser.TryCompute(iniParam.Value, out var result, out _, systemInfoHelper);
                        tmpSection.SharerInfoSectionParam.Add(
                            new KeyValuePair<string, string>(iniParam.KeyName, result)
                        );
                    }

                    sharerInfoSections.Add(tmpSection);
                }
            }
            catch (Exception ex)
            {
                // Parse errors are logged and not rethrown.
                log.Error("An error occurred while creating SharerInfo", ex);
            }
            finally
            {
                if (File.Exists(fileName))
                {
                    File.Delete(fileName);
                }
            }
        }
    }
}
