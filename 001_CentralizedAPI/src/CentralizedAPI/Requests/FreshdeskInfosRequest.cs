/*
 * Request turning Freshdesk integration on or off, with domain and key defaulting to empty
 * strings.
 */
namespace CentralizedAPI.Requests
{
    public class FreshdeskInfosRequest
    {
        public bool IsFreshdeskEnabled { get; set; }
        public string FreshdeskDomainName { get; set; } = string.Empty;
        public string FreshdeskApiKey { get; set; } = string.Empty;
    }
}
