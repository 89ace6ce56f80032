/*
 * Customization blob settings identified by customization ID and API hostname, compared by value.
 */
using System;
using System.ComponentModel;
using Newtonsoft.Json;

namespace Common.Models
{
    public class BlobInfos
    {
        public Guid CustomizationId { get; set; } = Guid.Empty;

        /// <summary>
        /// With DefaultValue "" and DefaultValueHandling.Ignore, Newtonsoft.Json leaves ApiHostname
        /// out when it is empty or null.
        /// </summary>
        [DefaultValue("")]
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore, NullValueHandling = NullValueHandling.Ignore)]
        public string ApiHostname { get; set; } = string.Empty;

        /// <summary>
        /// Returns true only for another BlobInfos with an equal CustomizationId and an ordinally
        /// equal ApiHostname, and false for null or any other type.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is BlobInfos blobInfos)
            {
                if (CustomizationId.Equals(blobInfos.CustomizationId))
                {
                    return ApiHostname == blobInfos.ApiHostname;
                }
            }

            return false;
        }
    }
}
