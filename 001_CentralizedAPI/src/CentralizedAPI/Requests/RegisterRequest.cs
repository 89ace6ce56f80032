/*
 * Registration request body; SubscriptionKey starts as an empty string rather than null.
 */
namespace CentralizedAPI.Requests
{
    public class RegisterRequest
    {
        public string UserName { get; set; }
        public string Password { get; set; }
        public string DisplayName { get; set; }
        public string SubscriptionKey { get; set; } = string.Empty;
    }
}
