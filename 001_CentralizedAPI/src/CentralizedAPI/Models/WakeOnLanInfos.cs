/*
 * Wake-on-LAN settings: an IP address and MAC address text, with IsEnabled starting true.
 */
namespace CentralizedAPI.Models
{
    public class WakeOnLanInfos
    {
        public bool IsEnabled { get; set; } = true;

        public string IpAddress { get; set; }

        public string MacAddresses { get; set; }
    }
}
