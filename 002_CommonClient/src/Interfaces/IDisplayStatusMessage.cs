namespace Common.Client.Interfaces
{
    /// <summary>
    /// Implemented by the host: shows the status of the session.
    /// </summary>
    public interface IDisplayStatusMessage
    {
        void DisplayStatusMessage(string message);
    }
}
