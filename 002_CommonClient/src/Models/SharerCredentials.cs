/*
 * Holds the sharer's credentials as process-wide static state. MyPassword is generated lazily on
 * first read from PasswordLength and the two rule dictionaries, and it is kept until it is set
 * again.
 */
#region using

using System.Collections.Generic;
using Common.Models;

#endregion

namespace Common.Client.Models
{
    public class SharerCredentials
    {
        /// <summary>
        /// Read only when a password is generated. Changing it after the first read of MyPassword
        /// has no effect until the password is cleared.
        /// </summary>
        public static int PasswordLength = CustomizationInfo.DefaultPasswordLength;

        public static string MyRemoteSupportId = string.Empty;

        /// <summary>
        /// Contains the sharer password. The password is generated on first access while it is empty.
        /// The password length is the static local variable PasswordLength
        /// </summary>
        public static string MyPassword
        {
            get
            {
                if (!string.IsNullOrEmpty(password))
                {
                    return password;
                }

                if ((PasswordCanContain == null) || (PasswordMustContainAtLeast == null))
                {
                    // Uses uppercase letters and digits, with no required set.
                    password = Password.Generate(PasswordLength, false, true, true);
                }
                else
                {
                    password = Password.Generate(PasswordLength, PasswordCanContain,
                        PasswordMustContainAtLeast);
                }

                return password;
            }

            // Setting null or an empty string makes the next read generate a new password.
            set => password = value;
        }

        public static Dictionary<PasswordElement, bool> PasswordCanContain { get; set; }

        public static Dictionary<PasswordElement, bool> PasswordMustContainAtLeast { get; set; }

        private static string password { get; set; } = string.Empty;
    }
}
