/*
 * Holds one named section of sharer info as an ordered list of key/value pairs.
 */
using System.Collections.Generic;
using System.Linq;
using log4net;

namespace Common.Client.Models
{
    public class SharerInfoSection
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(SharerInfoSection).Name);
        
        public List<KeyValuePair<string, string>> SharerInfoSectionParam { get; set; }
        
        public string Name { get; set; }

        public int GetMaxKeyLength()
        {
            // Returns the length of the longest key. DefaultIfEmpty makes an empty list return 0
            // instead of throwing.
            return SharerInfoSectionParam.Select(sectionParam => sectionParam.Key.Length).DefaultIfEmpty().Max();
        }
    }
}
