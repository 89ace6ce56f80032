/*
 * License state for a user and machine: trial start times, machine ID and subscription, with trial
 * dates defaulting to DateTime.MinValue.
 */
using System;

namespace CentralizedAPI.Responses
{
    public class LicenseResponse
    {
        public int UserId { get; set; }
        public DateTime UserTrialStartedAt { get; set; } = DateTime.MinValue;
        public string MachineId { get; set; } = "";
        public DateTime ComputerTrialStartedAt { get; set; } = DateTime.MinValue;
        public ClientSubscriptionResponse Subscription { get; set; }

    }
}
