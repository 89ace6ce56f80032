/*
 * Outcome of a call; Error is zero and so the default value.
 */
namespace CentralizedAPI.Responses
{
    public enum TranslatedResponseStatus
    {
        Error,
        Success
    }
}
