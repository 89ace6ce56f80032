using Common.Client.Messages;

namespace Common.Client.Interfaces
{
    /// <summary>
    /// Implemented by the host: receives every message the network manager reads from the relay.
    /// </summary>
    public interface IProcessMessage
    {
        void ProcessMessage(GenericMessage message);
    }
}
