namespace CentralizedAPI.Requests
{
    /// <summary>
    /// Sign-in; Code is the second factor and Secret the remembered second-factor secret.
    /// </summary>
    public class LoginRequest
    {
        public string UserName { get; set; }
        public string Password { get; set; }
        public string Code { get; set; }
        public string Secret { get; set; }
    }
}
