/*
 * Request carrying a Freshdesk domain name and API key to be checked.
 */
namespace CentralizedAPI.Requests
{
    public class CheckFreshdeskApiRequest
    {
        public string DomainName { get; set; }

        public string ApiKey { get; set; }
    }
}
