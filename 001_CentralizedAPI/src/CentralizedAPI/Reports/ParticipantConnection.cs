/*
 * One participant's connection within a session report: user, duration, and connect and disconnect
 * times.
 */
using System;
using Newtonsoft.Json;

namespace CentralizedAPI.Reports
{
    public class ParticipantConnection
    {
        /// <summary>
        /// Newtonsoft.Json skips SessionId both when writing and when reading JSON.
        /// </summary>
        [JsonIgnore]
        public int SessionId { get; set; }
        public int UserId { get; set; }
        public string Username { get; set; }
        public double Duration { get; set; }
        public DateTime ConnectedAt { get; set; }
        public DateTime DisconnectedAt { get; set; }
    }
}
