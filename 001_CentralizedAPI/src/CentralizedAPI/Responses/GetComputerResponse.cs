/*
 * Response giving a computer's remote support ID, its trial start and the nearest relays keyed by
 * name.
 */
using System;
using System.Collections.Generic;

namespace CentralizedAPI.Responses
{
    public class GetComputerResponse
    {
        public string RemoteSupportId { get; set; }
        public Dictionary<string, int> NearestRelays { get; set; }
        public DateTime TrialStartedAt { get; set; }

        /// <summary>
        /// Marked Obsolete, so any use of RelayAddress or RelayPort raises a build warning that
        /// points to NearestRelays.
        /// </summary>
        [Obsolete("RelayAddress is deprecated. Use NearestRelays instead")]
        public string RelayAddress { get; set; }

        [Obsolete("RelayPort is deprecated. Use NearestRelays instead")]
        public int RelayPort { get; set; }
    }
}
