/*
 * Request carrying a new session comment, which is empty text rather than null by default.
 */
namespace CentralizedAPI.Requests
{
    public class ChangeSessionCommentRequest
    {
        public string Comment { get; set; } = "";
    }
}
