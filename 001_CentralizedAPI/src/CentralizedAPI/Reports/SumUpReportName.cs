/*
 * Defines the accepted sum-up report names and checks a requested name against them.
 */
using System;
using System.Collections.Generic;

namespace CentralizedAPI.Reports
{
    public static class SumUpReportName
    {
        public const string Last7Days = "last7days";
        public const string Last30Days = "last30days";
        public const string Custom = "custom";

        #region Routine

        private static readonly List<string> ReportNames = new List<string>()
        {
            Last7Days,
            Last30Days,
            Custom,
        };

        /// <summary>
        /// Exact, case-sensitive match against the three names: "last7days" passes, while
        /// "Last7Days" or null returns false.
        /// </summary>
        public static bool IsValidName(string reportName)
        {
            return ReportNames.Contains(reportName);
        }
        #endregion
    }
}
