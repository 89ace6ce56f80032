namespace CentralizedAPI.Responses
{
    /// <summary>
    /// Outcome of a call; type names the error, and is empty on success.
    /// </summary>
    public class ExceptionResponse
    {
        public string type { get; set; }
    }
}
