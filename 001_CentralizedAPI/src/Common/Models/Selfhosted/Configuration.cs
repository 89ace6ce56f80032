using System;
using System.Collections.Generic;
using System.Text;
using Common.Helpers;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Common.Models.Selfhosted
{
    /// <summary>
    /// Self-hosted server configuration that carries an internal signature and is also checked
    /// against an external signature.
    /// </summary>
    public class Configuration
    {
        /// <summary>
        /// The Email used to generate this configuration
        /// </summary>
        [JsonRequired]
        public string Email;

        /// <summary>
        /// The Centralized API hostname that will be used to talk with the RS-service ApiController
        /// </summary>
        [JsonRequired]
        public Api CentralizedApi;

        /// <summary>
        /// A list of relays to connect participants to
        /// </summary>
        [JsonRequired]
        public List<Relay> Relays;

        /// <summary>
        /// The subscription keys given by the cloud licensing system (Offline Activation)
        /// </summary>
        [JsonRequired]
        public List<string> SubscriptionKeys;

        /// <summary>
        /// The expiration date of the server
        /// </summary>
        [JsonConverter(typeof(DateFormatConverter), "yyyy-MM-dd")]
        [JsonRequired]
        public DateTime ExpirationDate;

        /// <summary>
        /// Valid sessions number
        /// </summary>
        [JsonRequired]
        public int Sessions;

        /// <summary>
        /// Signs with this information are calculated by the Centralized API and must be checked each time the config is being used
        /// </summary>
        [JsonRequired]
        public string InternalSignature;

        /// <summary>
        /// Set only by ValidateSignature; false until it runs.
        /// </summary>
        [JsonIgnore]
        public bool IsValidSignature { get; private set; }

        private static string _externalSignature;
        /// <summary>
        /// Read once from SELF_HOSTED_SIGNATURE and cached for the process; unset gives empty.
        /// </summary>
        internal static string ExternalSignature
        {
            get
            {
                if (_externalSignature == null)
                {
                    _externalSignature = Environment.GetEnvironmentVariable("SELF_HOSTED_SIGNATURE") ?? String.Empty;
                }

                return _externalSignature;
            }
        }

        /**
         * Validate config's internal and external signatures
         */
        internal void ValidateSignature()
        {
            try
            {
                Console.WriteLine("Verifying signature");
                // Serialized with the received InternalSignature still in place; this text is what
                // the external signature covers.
                string dataWithSignature = JsonConvert.SerializeObject(this);

                var internalSignatureReceived = InternalSignature;
                // The internal signature is checked over the JSON with this field emptied, so it
                // must be cleared before the second serialization. It is left empty afterwards.
                InternalSignature = "";
                var isValidInternalSignature = SecretHelper.VerifyInternalSignature(JsonConvert.SerializeObject(this), internalSignatureReceived);
                var isValidExternalSignature = SecretHelper.VerifyExternalSignature(Encoding.UTF8.GetBytes(dataWithSignature), ExternalSignature);

                //Check all validations here
                IsValidSignature = isValidInternalSignature && isValidExternalSignature;
            }
            catch (Exception e)
            {
                // Any exception marks the configuration invalid instead of propagating.
                Console.WriteLine("An error occurred while checking self hosted configuration - invalidating configuration: {0}", e.Message);
                IsValidSignature = false;
            }

            Console.WriteLine("Is signature valid ? " + IsValidSignature);
        }

        /// <summary>
        /// Reads and writes dates in the given format, here yyyy-MM-dd.
        /// </summary>
        public class DateFormatConverter : IsoDateTimeConverter
        {
            public DateFormatConverter(string format)
            {
                DateTimeFormat = format;
            }
        }
    }

    public class Api
    {
        /// <summary>
        /// The Centralized API hostname that will be used to talk with the RS-service ApiController
        /// </summary>
        [JsonRequired]
        public string Hostname;

        /// <summary>
        /// Defaults to 443 when omitted.
        /// </summary>
        public int Port = 443;
    }

    public class Relay
    {
        [JsonRequired]
        public string Hostname;

        [JsonRequired]
        public string ApiKey;

        /// <summary>
        /// Defaults to 443 when omitted.
        /// </summary>
        public int Port = 443;
    }
}
