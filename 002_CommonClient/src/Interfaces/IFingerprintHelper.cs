namespace Common.Client.Interfaces
{
    /// <summary>
    /// Implemented by the host: the fingerprint of this machine.
    /// </summary>
    public interface IFingerprintHelper
    {
        string Get();
    }
}
