/*
 * Three operating systems the client names, each stored in a single byte.
 */
namespace Common.Client
{
    public enum OperatingSystemName : byte
    {
        Windows,
        MacOs,
        Android
    }
}
