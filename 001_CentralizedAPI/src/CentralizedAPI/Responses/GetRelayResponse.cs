/*
 * Response naming the relay host and port for a remote support ID.
 */
namespace CentralizedAPI.Responses
{
    public class GetRelayResponse
    {
        public string RemoteSupportId { get; set; }
        public string Hostname { get; set; }
        public int Port { get; set; }
    }
}
