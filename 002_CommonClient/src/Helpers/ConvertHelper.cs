using System;

namespace Common.Client.Helpers
{
    public static class ConvertHelper
    {
        /// <summary>
        /// Convert a number of bytes into a readable string (with digital decimal measure unit)
        /// </summary>
        /// https://en.wikipedia.org/wiki/Metric_prefix#List_of_SI_prefixes
        /// <param name="nbBytes"></param>
        /// <returns></returns>
        public static string ConvertNbBytesIntoReadableString(long nbBytes)
        {
            // Suppose that when we want to convert into Kb,Mb,... we need to devide the value by 1024
            // https://www.cise.ufl.edu/~cop4600/cgi-bin/lxr/http/source.cgi/fs/fat/file.c
            // https://www.cise.ufl.edu/~cop4600/cgi-bin/lxr/http/source.cgi/net/msg/file.c

            // Suppose that when we want to convert into Kb,Mb,... we need to divide the value by 1000
            // http://man7.org/linux/man-pages/man1/ls.1.html
            // help in powershell "get-childitems"
            // https://github.com/PowerShell/PowerShell/blob/master/src/Microsoft.PowerShell.Commands.Utility/commands/utility/FormatAndOutput/common/FileSystemProviderFormatAndOutput.format.ps1xml#L29

            // the convention we deserve is the decimal version : 1000 
            // if we use divide by 1024, we need to display "Gio"

            if (nbBytes < 1000)
            {
                // Any value under 1000, negative ones included, is printed as a raw byte count,
                // e.g. 999 gives "999 bytes".
                return string.Format("{0} bytes", nbBytes);
            }
            else if (nbBytes < 1000000)
            {
                // "0.##" keeps up to two decimals and drops trailing zeros, e.g. 1536 gives "1.54
                // Kb" and 2000 gives "2 Kb". The separator follows the current culture.
                return string.Format("{0:0.##} Kb", nbBytes / 1000d);
            }
            else if (nbBytes < 1000000000)
            {
                return string.Format("{0:0.##} Mb", nbBytes / 1000000d);
            }
            else if (nbBytes < 1000000000000)
            {
                return string.Format("{0:0.##} Gb", nbBytes / 1000000000d);
            }

            // From 10^12 bytes up, three decimals are kept, e.g. 1500000000000 gives "1.5 Tb".
            return string.Format("{0:0.###} Tb", nbBytes / 1000000000000d);
        }
    }
}
