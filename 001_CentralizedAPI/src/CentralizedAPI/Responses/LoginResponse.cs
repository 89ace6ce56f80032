/*
 * Login result holding a signature GUID and key, both empty by default.
 */
using System;

namespace CentralizedAPI.Responses
{
    public class LoginResponse
    {
        public Guid SignatureGuid { get; set; } = Guid.Empty;
        public string SignatureKey { get; set; } = string.Empty;
    }
}
