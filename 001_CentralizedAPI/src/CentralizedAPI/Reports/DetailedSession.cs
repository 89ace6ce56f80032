/*
 * Report record for one session: its start and end times, duration, comment and the participant
 * connections made during it.
 */
using System;
using System.Collections.Generic;

namespace CentralizedAPI.Reports
{
    public class DetailedSession
    {
        public int Id { get; set; }
        public string RemoteSupportId { get; set; }
        public double Duration { get; set; }
        public DateTime StartedAt { get; set; }
        public DateTime EndedAt { get; set; }
        public string Comment { get; set; }
        /// <summary>
        /// Starts as an empty list, so callers can add connections without a null check.
        /// </summary>
        public List<ParticipantConnection> ParticipantConnections { get; set; } = new List<ParticipantConnection>();
    }
}
