/*
 * Translation result whose Status reads Error until it is set otherwise, with empty text and
 * reason by default.
 */
namespace CentralizedAPI.Responses
{
    public class TranslateResponse
    {
        public string TranslatedText { get; set; } = string.Empty;
        public TranslatedResponseStatus Status { get; set; } = TranslatedResponseStatus.Error;
        public string ErrorReason { get; set; } = string.Empty;
    }
}
