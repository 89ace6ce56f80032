/*
 * Checks Password.Generate, which takes a length and flags saying which character classes may and
 * must appear. It also checks SharerCredentials, which builds its password from static length and
 * rule dictionaries. Because those settings are static, the second test sets them and clears them
 * in finally.
 */
using System.Collections.Generic;
using System.Linq;
using Common.Client.Models;
using Common.Models;
using Xunit;

namespace CommonClient.Tests.Jobs
{
    public class PasswordTests
    {
        [Fact]
        public void GeneratedPasswordsFollowTheRules()
        {
            // Generation is random, so the rules are checked over 20 runs rather than one.
            for (int i = 0; i < 20; i++)
            {
                var strong = Password.Generate(8, true, true, true, true, true, true, true, true);
                Assert.Equal(8, strong.Length);
                Assert.Contains(strong, char.IsLower);
                Assert.Contains(strong, char.IsUpper);
                Assert.Contains(strong, char.IsDigit);
                Assert.Contains(strong, c => Password.SpecialChars.Contains(c));
            }

            // With these flags the result holds only digits, and the pattern pins both the length
            // and the class.
            Assert.Matches("^[0-9]{6}$", Password.Generate(6, false, false, true));
            // With null for the first two flags, the result still contains only uppercase letters
            // and digits.
            Assert.Matches("^[A-Z0-9]{4}$", Password.Generate(4, null, null));
            Assert.Equal(string.Empty, Password.Generate(0));
            // Requiring a class that is not allowed cannot be satisfied, and the result is an
            // empty string rather than an exception.
            Assert.Equal(string.Empty, Password.Generate(8, canContainLowercase: false, mustContainLowercase: true));
        }

        [Fact]
        public void SharerPasswordIsGeneratedOnceWithTheConfiguredRules()
        {
            var previousLength = SharerCredentials.PasswordLength;
            try
            {
                SharerCredentials.MyPassword = string.Empty;
                SharerCredentials.PasswordLength = 6;
                SharerCredentials.PasswordCanContain = Rules(lowercase: true);
                SharerCredentials.PasswordMustContainAtLeast = Rules(lowercase: true);

                // The first read of an empty MyPassword generates one from the rules, giving six
                // lowercase letters. The second read returns the same value, so it is stored and
                // not generated again.
                var password = SharerCredentials.MyPassword;
                Assert.Matches("^[a-z]{6}$", password);
                Assert.Equal(password, SharerCredentials.MyPassword);
            }
            finally
            {
                SharerCredentials.PasswordLength = previousLength;
                SharerCredentials.PasswordCanContain = null;
                SharerCredentials.PasswordMustContainAtLeast = null;
                SharerCredentials.MyPassword = string.Empty;
            }
        }

        /// <summary>
        /// Builds a rule map over every PasswordElement value, true only for lowercase and only
        /// when asked.
        /// </summary>
        private static Dictionary<PasswordElement, bool> Rules(bool lowercase)
        {
            return Enum().ToDictionary(e => e, e => e == PasswordElement.lowercase && lowercase);
        }

        private static IEnumerable<PasswordElement> Enum()
        {
            return System.Enum.GetValues(typeof(PasswordElement)).Cast<PasswordElement>();
        }
    }
}
