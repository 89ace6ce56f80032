using System.Net;

namespace Common.Client.Extensions
{
    public static class IPAddressExtensions
    {
        /// <summary>
        /// True when both addresses have the same network part under subnetMask. Addresses of
        /// different lengths, or a mask of another length, are never in the same subnet.
        /// </summary>
        public static bool IsInSameSubnet(this IPAddress address, IPAddress otherAddress, IPAddress subnetMask)
        {
            var addressBytes = address.GetAddressBytes();
            var otherAddressBytes = otherAddress.GetAddressBytes();
            var maskBytes = subnetMask.GetAddressBytes();
            if (addressBytes.Length != otherAddressBytes.Length || addressBytes.Length != maskBytes.Length)
            {
                return false;
            }

            for (int i = 0; i < addressBytes.Length; i++)
            {
                if ((addressBytes[i] & maskBytes[i]) != (otherAddressBytes[i] & maskBytes[i]))
                {
                    return false;
                }
            }

            return true;
        }
    }
}
