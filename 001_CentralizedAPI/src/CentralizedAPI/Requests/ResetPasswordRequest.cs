/*
 * Password reset request: the reset token and the new password.
 */
namespace CentralizedAPI.Requests
{
    public class ResetPasswordRequest
    {
        public string Token { get; set; }
        public string Password { get; set; }
    }
}
