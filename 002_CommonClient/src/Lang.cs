/*
 * Finds the UI languages shipped as langs/lang.<tag>.ini files, picks the active one, and resolves
 * translated strings from them. AvailableLangs scans the files once and caches a tag-to-Lang map.
 * The current language comes from GlobalSettings.Lang, then the thread culture, then its parent
 * culture, then "en". Translate lazily loads the current and default INI data into static fields
 * and looks keys up in that order. Setting Current clears only the current-language data, so the
 * next Translate reloads it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using Common.Client.Settings;
using IniParser;
using IniParser.Model;

namespace Common.Client
{
    public class Lang : IComparable
    {
        /// <summary>
        /// Built on the first read of AvailableLangs and never rebuilt, so later changes to
        /// FuncAvailableLangs or to the langs folder are not seen.
        /// </summary>
        private static Dictionary<string, Lang> _langs = null;
        /// <summary>
        /// Loaded lazily by Translate and never reset; _langData below is reset by the Current
        /// setter.
        /// </summary>
        private static IniData _defaultData = null;
        private static IniData _langData = null;
        public string Name;
        public string Code;

        private Lang(string name, string code)
        {
            Name = name;
            Code = code;
        }

        /// <summary>
        /// Replaceable source of language file paths; a missing relative langs folder gives an
        /// empty array, which leaves AvailableLangs empty.
        /// </summary>
        public static System.Func<string[]> FuncAvailableLangs = () =>
        {
            if (!Directory.Exists("langs"))
            {
                return new string[0];
            }
            return Directory.GetFiles("langs", "lang.*.ini", SearchOption.TopDirectoryOnly);
        };

        public static Dictionary<string, Lang> AvailableLangs
        {
            get
            {
                if (_langs == null)
                {
                    _langs = new Dictionary<string, Lang>();
                    string[] langFiles = FuncAvailableLangs();
                    if (langFiles != null)
                    {
                        foreach (var langFile in langFiles)
                        {
                            try
                            {
                                // Takes the tag between "lang." and ".ini", e.g.
                                // langs/lang.pt-BR.ini gives "pt-BR", kept in its file-name case
                                // as the dictionary key.
                                string ietfLanguageTag = new Regex("lang\\.([a-zA-Z\\-]+)\\.ini").Match(langFile).Groups[1].Value;
                                string name = "";
                                // The two Chinese tags get fixed display names; every other tag
                                // uses the culture's native name.
                                if ("zh-tw".Equals(ietfLanguageTag, StringComparison.CurrentCultureIgnoreCase))
                                {
                                    name = "繁体中文";
                                }
                                else if ("zh-cn".Equals(ietfLanguageTag, StringComparison.CurrentCultureIgnoreCase))
                                {
                                    name = "简体中文";
                                }
                                else
                                {
                                    name = CultureInfo.GetCultureInfoByIetfLanguageTag(ietfLanguageTag).NativeName;
                                    // Capitalizes the first letter, e.g. "français" becomes
                                    // "Français"; an empty name throws here.
                                    name = char.ToUpper(name[0]).ToString() + name.Substring(1);
                                }

                                // An unknown tag, an empty name or a duplicate tag throws; the
                                // catch skips that file and moves on to the next one.
                                _langs.Add(ietfLanguageTag, new Lang(name, ietfLanguageTag));
                            }
                            catch
                            {
                                // ignored
                            }
                        }
                    }
                }

                return _langs;
            }
        }

        /// <summary>
        /// Replaceable loader: falls back to langs/lang.en.ini when the requested file is missing,
        /// and to an empty IniData when that file is missing too.
        /// </summary>
        public static Func<string, IniData> FuncGetData = (isoLanguageName) =>
        {
            string langPath = Path.Combine("langs", "lang." + isoLanguageName + ".ini");
            if (!File.Exists(langPath))
            {
                langPath = Path.Combine("langs", "lang.en.ini");
                if (!File.Exists(langPath))
                {
                    return new IniData();
                }
            }

            FileIniDataParser langFileIniDataParser = new FileIniDataParser();
            return langFileIniDataParser.ReadFile(langPath);
        };

        public static string Current
        {
            get => _getCurrentLang();
            set
            {
                GlobalSettings.Lang = value;
                // Forces the next Translate to reload data for the newly chosen language.
                _langData = null;
            }
        }

        private static string _getCurrentLang()
        {
            string current = GlobalSettings.Lang;
            // The dictionary lookup is case-sensitive, so the stored setting must match the tag's
            // case in the file name.
            if (string.IsNullOrEmpty(current) || !AvailableLangs.ContainsKey(current))
            {
                // E.g. culture fr-FR gives "fr-fr"; if that key is not available, the parent
                // culture's tag "fr" is tried next.
                current = Thread.CurrentThread.CurrentCulture.IetfLanguageTag.ToLower();
                if (!AvailableLangs.ContainsKey(current) && Thread.CurrentThread.CurrentCulture.Parent != null)
                {
                    current = Thread.CurrentThread.CurrentCulture.Parent.IetfLanguageTag;
                }
            }

            if (!AvailableLangs.ContainsKey(current))
            {
                // Falls back to "en" even when no English file exists; FuncGetData then applies
                // its own fallback.
                current = _getDefaultLang();
            }

            return current;
        }

        private static string _getDefaultLang()
        {
            return "en";
        }

        private static IniData _getData(string isoLanguageName)
        {
            return FuncGetData(isoLanguageName);
        }

        public static string Translate(string section, string name)
        {
            if (_defaultData == null)
            {
                _defaultData = _getData(_getDefaultLang());
            }

            if (_langData == null)
            {
                _langData = _getData(_getCurrentLang());
            }

            // Used when neither file has the key, e.g. Translate("V1", "System") with no entry
            // returns "SYSTEM".
            string translation = name.ToUpper();
            // IniData gives null for a missing section or key, hence the null checks before
            // indexing further.
            if (_langData[section] != null && _langData[section][name] != null)
            {
                translation = _langData[section][name];
            }
            else if (_defaultData[section] != null && _defaultData[section][name] != null)
            {
                translation = _defaultData[section][name];
            }

            // Placeholders are expanded after lookup; %PRODUCT% takes Product.Name at call time.
            return translation.Replace("%SPACE%", " ")
                .Replace("%PRODUCT%", Product.Name)
                .Replace("%NEWLINE%", "\r\n");
        }

        public static IniData ReadStream(Stream stream)
        {
            if (stream == null)
                return new IniData();

            StreamIniDataParser parser = new StreamIniDataParser();
            // Disposing the reader also closes the caller's stream.
            using (StreamReader reader = new StreamReader(stream))
            {
                return parser.ReadData(reader);
            }
        }

        public override string ToString()
        {
            return Name;
        }

        public int CompareTo(object obj)
        {
            // Only another Lang can be compared; ordering is by display Name using
            // culture-sensitive string comparison.
            if (!(obj is Lang))
                throw new ArgumentException();

            return Name.CompareTo(((Lang)obj).Name);
        }
    }
}
