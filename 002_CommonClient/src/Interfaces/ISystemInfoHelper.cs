namespace Common.Client.Interfaces
{
    /// <summary>
    /// Implemented by the host: system values the sharer info templates read and that only the
    /// host's platform can give.
    /// </summary>
    public interface ISystemInfoHelper
    {
        /// <summary>
        /// The value of a registry key, or null when it does not exist.
        /// </summary>
        string GetRegistryValue(string keyPath, string valueName);
    }
}
