/*
 * Expands special parameters, written as brace blocks inside sharer info values, and checks and
 * reads INI files. TryCompute repeatedly takes the most deeply nested block found by
 * GetMostNestedSpecialParam, passes it to TryComputeSpecialParam and substitutes the result, so
 * inner blocks are resolved before the blocks that contain them. IsValidFormat runs that expansion
 * and then an INI parse, and TryReadIniFile reads a file as UTF-16 with a fallback to UTF-8.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Common.Client.Engines;
using Common.Client.Interfaces;
using IniParser;
using IniParser.Model;
using log4net;

namespace Common.Client.Models
{
    public static partial class SharerInfoParamParser
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(SharerInfoParamParser).Name);

        private static readonly char delimiter = '|';

        /// <summary>
        /// Works recursive. Starts with most nested block. Then continue with upper levels
        /// </summary>
        /// <param name="value"></param>
        /// <param name="result"></param>
        /// <param name="invalidSpecialParams"></param>
        /// <param name="systemInfoHelper"></param>
        /// <returns></returns>
        public static bool TryCompute(string value, out string result, out List<string> invalidSpecialParams,
            ISystemInfoHelper systemInfoHelper = null)
        {
            invalidSpecialParams = new List<string>();
            result = value;
            var success = true;
            var specialParam = GetMostNestedSpecialParam(result);
            while (!string.IsNullOrEmpty(specialParam))
            {
                // A failed block is recorded but still replaced with whatever
                // computedSharerInfoParam holds, so expansion continues to the remaining blocks.
                if (!TryComputeSpecialParam(specialParam, out var computedSharerInfoParam, systemInfoHelper))
                {
                    invalidSpecialParams.Add(specialParam);
                    success = false;
                }

                // string.Replace swaps every occurrence of the block text, so identical blocks are
                // computed only once.
                result = result.Replace(specialParam, computedSharerInfoParam);
                specialParam = GetMostNestedSpecialParam(result);
            }

            return success;
        }

        /// <summary>
        /// Returns the first block to close at the greatest depth, or an empty string when there is
        /// no brace pair. For "x{A|{B}}" it returns "{B}" (depth 2); once that is replaced by, say,
        /// "v", the next call returns "{A|v}".
        /// </summary>
        public static string GetMostNestedSpecialParam(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }

            var charArray = value.ToCharArray();
            var stack = new Stack<int>();
            int left;
            var currentLevel = 0;
            var maxNestedElement = new KeyValuePair<int, string>(currentLevel, "");
            for (var i = 0; i < charArray.Length; i++)
            {
                if (charArray[i] == '{')
                {
                    stack.Push(i);
                }

                // A '}' with no open brace is ignored, and a '{' that never closes is never
                // returned.
                if (charArray[i] == '}' && stack.Count > 0)
                {
                    left = stack.Pop();

                    // currentLevel still holds the depth from before this pop, which is the depth
                    // of the block being closed. The strict > keeps the earliest block found at
                    // that depth.
                    if (currentLevel > maxNestedElement.Key)
                    {
                        maxNestedElement = new KeyValuePair<int, string>(currentLevel,
                            value.Substring(left, i - left + 1));
                    }
                }

                // Updated after the check, so the next '}' sees the depth from before its own pop.
                currentLevel = stack.Count;
            }

            return maxNestedElement.Value;
        }

        /// <summary>
        /// Checks the special-parameter syntax first, and only if that passes parses the raw
        /// template, not the expanded one, as INI.
        /// </summary>
        public static bool IsValidFormat(string rawSharerInfoTemplate, out string errorMessage,
            ISystemInfoHelper systemInfoHelper = null)
        {
            errorMessage = "";

            if (!TryCompute(
                rawSharerInfoTemplate, 
                out var computedSharerInfoTemplate, 
                out var invalidSpecialParams,
                systemInfoHelper))
            {
                // Lists each invalid block on its own line after the fixed text.
                errorMessage = "Sharer info template has invalid format: invalid syntax of special params " +
                               Environment.NewLine + string.Join(Environment.NewLine, invalidSpecialParams);

                return false;
            }

            var fileName = Path.GetRandomFileName();
            try
            {
                //we need create temp ini file to check section fields' format
                File.WriteAllText(fileName, rawSharerInfoTemplate, Encoding.Unicode);
                var sectionReader = new FileIniDataParser();
                // The parsed data is discarded; only whether ReadFile throws matters.
                var _ = sectionReader.ReadFile(fileName, Encoding.Unicode);
                return true;
            }
            catch
            {
                errorMessage = "Sharer info template has invalid format: cannot parse as an ini file";
                return false;
            }
            finally
            {
                if (File.Exists(fileName))
                {
                    File.Delete(fileName);
                }
            }
        }

        
        /// <summary>
        /// data is an empty IniData whenever the method returns false.
        /// </summary>
        public static bool TryReadIniFile(string filePath, out IniData data)
        {
            data = new IniData();
            var success = false;
            if (!File.Exists(filePath))
            {
                log.Error($"Cannot read ini file ({filePath}) - the file doesn't exist");

                return false;
            }

            var sectionReader = new FileIniDataParser();
            try
            {
                // UTF-16 matches the encoding that SharerInfo and IsValidFormat write with. A
                // UTF-8 read is tried only if this read throws.
                data = sectionReader.ReadFile(filePath, Encoding.Unicode);
                success = true;
            }
            catch (Exception e)
            {
                log.Error($"An error occurred while reading ini file ({filePath}) in unicode encoding - falling back to UTF8", e);
            }

            if (!success)
            {
                try
                {
                    data = sectionReader.ReadFile(filePath, Encoding.UTF8);
                    success = true;
                }
                catch (Exception e)
                {
                    log.Error($"An error occurred while reading ini file ({filePath}) in UTF8 encoding", e);
                }
            }

            return success;
        }

        /// <summary>
        /// Holds the names of the special-parameter kinds as string constants.
        /// </summary>
        internal class SpecialParamType
        {
            internal const string Registry = "Registry";
            internal const string FileVersion = "FileVersion";
            internal const string Environment = "Environment";
            internal const string FileLine = "FileLine";
            internal const string Ini = "Ini";
        }
    }
}
