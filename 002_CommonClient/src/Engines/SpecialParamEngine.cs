using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Common.Client.Interfaces;
using Common.Client.Models;

namespace Common.Client.Engines
{
    /// <summary>
    /// Computes the value of one special param of a sharer info template, once its arguments no
    /// longer hold another special param.
    /// </summary>
    internal static class SpecialParamEngine
    {
        /// <summary>
        /// {Environment|NAME}: the environment variable.
        /// {FileVersion|PATH}: the file version of a file.
        /// {FileLine|PATH|N}: line N (from 1) of a text file.
        /// {Ini|PATH|SECTION|KEY}: a key of an ini file.
        /// {Registry|KEY|VALUE}: a registry value, read by the host.
        /// False when the type is unknown, an argument is missing or the value cannot be read.
        /// </summary>
        internal static bool TryCompute(string type, string[] args, ISystemInfoHelper systemInfoHelper, out string value)
        {
            value = null;
            switch (type)
            {
                case SharerInfoParamParser.SpecialParamType.Environment when args.Length == 1:
                    value = Environment.GetEnvironmentVariable(args[0]);
                    break;

                case SharerInfoParamParser.SpecialParamType.FileVersion when args.Length == 1 && File.Exists(args[0]):
                    value = FileVersionInfo.GetVersionInfo(args[0]).FileVersion;
                    break;

                case SharerInfoParamParser.SpecialParamType.FileLine when args.Length == 2 && File.Exists(args[0]):
                    if (int.TryParse(args[1], out int lineNumber) && lineNumber >= 1)
                    {
                        value = File.ReadLines(args[0]).Skip(lineNumber - 1).FirstOrDefault();
                    }
                    break;

                case SharerInfoParamParser.SpecialParamType.Ini when args.Length == 3:
                    if (SharerInfoParamParser.TryReadIniFile(args[0], out var data) && data.Sections.ContainsSection(args[1]))
                    {
                        value = data[args[1]][args[2]];
                    }
                    break;

                case SharerInfoParamParser.SpecialParamType.Registry when args.Length == 2 && systemInfoHelper != null:
                    value = systemInfoHelper.GetRegistryValue(args[0], args[1]);
                    break;
            }

            return value != null;
        }
    }
}
