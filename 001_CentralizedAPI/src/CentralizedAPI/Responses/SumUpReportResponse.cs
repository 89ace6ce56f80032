/*
 * Totals for a sum-up report period: start and end dates, total minutes and session count.
 */
using System;

namespace CentralizedAPI.Responses
{
    public class SumUpReportResponse
    {
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public double TotalMinutes { get; set; }
        public int TotalSessions { get; set; }
    }
}
