/*
 * Lists this machine's MAC addresses: interfaces that are up and not loopback, keeping only
 * six-byte addresses that are not all zero, written as upper-case hex pairs joined by colons,
 * duplicates removed.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;

namespace Common.Client.Helpers
{
    public static class WakeOnLanHelper
    {
        /// <summary>
        /// MAC addresses (AA:BB:CC:DD:EE:FF) of the interfaces that are up, loopback excluded.
        /// </summary>
        public static IEnumerable<string> GetMacAddresses()
        {
            // ToList runs the query now, so callers get a snapshot taken at the call.
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(ni => ni.NetworkInterfaceType != NetworkInterfaceType.Loopback && ni.OperationalStatus == OperationalStatus.Up)
                .Select(ni => ni.GetPhysicalAddress().GetAddressBytes())
                .Where(bytes => bytes.Length == 6 && bytes.Any(b => b != 0))
                .Select(bytes => string.Join(":", bytes.Select(b => b.ToString("X2"))))
                .Distinct()
                .ToList();
        }
    }
}
