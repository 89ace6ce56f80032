/*
 * Subscription details returned to a client: version, key, user count, expiration, template and
 * two-factor settings, with defaults for unset values.
 */
using System;

namespace CentralizedAPI.Responses
{
    public class ClientSubscriptionResponse
    {
        public int Version { get; set; }
        public string Key { get; set; } = string.Empty;

        public int Users { get; set; }
        /// <summary>
        /// Defaults to DateTime.MinValue until assigned.
        /// </summary>
        public DateTime Expiration { get; set; } = DateTime.MinValue;
        public string SharerInfoTemplate { get; set; } = string.Empty;
        /// <summary>
        /// Defaults to 96 when not assigned.
        /// </summary>
        public int TwoFAConnectLifespan { get; set; } = 96;
        public bool TwoFAEnabled { get; set; }
        public bool IsFreshdeskSet { get; set; }
    }
}
