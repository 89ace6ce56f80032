/*
 * Account details returned to a client: names, admin flag and subscription.
 */
namespace CentralizedAPI.Responses
{
    public class ClientUserInfoResponse
    {
        public string UserName { get; set; }
        public string DisplayName { get; set; }
        public bool IsAdmin { get; set; }
        public ClientSubscriptionResponse Subscription { get; set; }
    }
}
