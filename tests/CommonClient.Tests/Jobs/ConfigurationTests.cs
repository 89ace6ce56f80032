/*
 * Reads Configuration from JSON with Newtonsoft.Json and checks the parsed date and ports. It also
 * checks that the date serializes back in the same short form and that a required field cannot be
 * left out. Licence signatures are checked by a separate ValidateSignature call, whose result is
 * read from IsValidSignature.
 */
using System;
using Common.Models.Selfhosted;
using Newtonsoft.Json;
using Xunit;

namespace CommonClient.Tests.Jobs
{
    public class ConfigurationTests
    {
        private const string Json = "{\"Email\":\"admin@example.com\",\"CentralizedApi\":{\"Hostname\":\"api.test\"}," +
                                    "\"Relays\":[{\"Hostname\":\"relay.test\",\"ApiKey\":\"key\",\"Port\":8443}]," +
                                    "\"SubscriptionKeys\":[\"subscription\"],\"ExpirationDate\":\"2027-01-31\",\"Sessions\":5," +
                                    "\"InternalSignature\":\"SIGNATURE\"}";

        [Fact]
        public void ConfigurationIsReadButItsLicenceIsRefused()
        {
            // The placeholder is replaced by nothing, so the signature is an empty string.
            var configuration = JsonConvert.DeserializeObject<Configuration>(Json.Replace("SIGNATURE", ""));
            Assert.Equal(new DateTime(2027, 1, 31), configuration.ExpirationDate);
            // The centralized API entry gives no port in the JSON, so 443 comes from the model's
            // default, while the relay keeps its explicit 8443.
            Assert.Equal(443, configuration.CentralizedApi.Port);
            Assert.Equal(8443, configuration.Relays[0].Port);
            Assert.Contains("\"ExpirationDate\":\"2027-01-31\"", JsonConvert.SerializeObject(configuration));

            configuration.ValidateSignature();
            Assert.False(configuration.IsValidSignature);

            // A base64 signature of 256 bytes is well formed but still does not verify, so
            // IsValidSignature stays false.
            var signed = JsonConvert.DeserializeObject<Configuration>(Json.Replace("SIGNATURE", Convert.ToBase64String(new byte[256])));
            signed.ValidateSignature();
            Assert.False(signed.IsValidSignature);
        }

        [Fact]
        public void ConfigurationWithoutARequiredFieldIsRejected()
        {
            // Only the Sessions entry is removed, so the exception shows that this field is
            // required during deserialization.
            Assert.Throws<JsonSerializationException>(() => JsonConvert.DeserializeObject<Configuration>(Json.Replace("\"Sessions\":5,", "")));
        }
    }
}
