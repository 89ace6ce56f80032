/*
 * Pairs a connection status with an optional error message, which stays null unless one is passed.
 */
namespace Common.Client.Models
{
    public class ConnectionEventArg
    {
        public ConnectionStatus Status { get; private set; }
        public string ErrorMessage { get; private set; }

        public ConnectionEventArg(ConnectionStatus status, string errorMessage = null)
        {
            Status = status;
            ErrorMessage = errorMessage;
        }
    }
}
