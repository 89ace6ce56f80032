/*
 * Builds random passwords from up to four character sets using RandomNumberGenerator. The
 * dictionary overload unpacks its flags into the boolean overload. That overload checks that every
 * required set is also allowed, pools the allowed characters and redraws whole candidates until
 * one contains each required set. Each character is picked through GetRandomIndex, which uses
 * rejection sampling so that every pool position is equally likely.
 */
#region using

using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Common.Models;

#endregion

namespace Common.Client.Models
{
    public static class Password
    {
        #region Variables

        private static readonly string LowercaseChars = "abcdefghijklmnopqrstuvwxyz";
        private static readonly string UppercaseChars = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";
        private static readonly string NumberChars = "0123456789";
        /// <summary>
        /// Besides filling the pool, this set is also used to check for required special
        /// characters.
        /// </summary>
        internal static readonly string SpecialChars = "!-_@#$%^&*µù;,<>+";

        #endregion

        public static string Generate(int charNumber, Dictionary<PasswordElement, bool> passwordCanContain,
            Dictionary<PasswordElement, bool> passwordMustContainAtLeast)
        {
            // When either dictionary is null, falls back to uppercase letters and digits with no
            // required set, which matches the boolean overload's defaults.
            if ((passwordCanContain == null) || (passwordMustContainAtLeast == null))
            {
                return Generate(charNumber, false, true, true, false, false, false, false, false);
            }

            // Each dictionary must hold all four PasswordElement keys, because the indexer throws
            // KeyNotFoundException when one is missing.
            return Generate(charNumber, passwordCanContain[PasswordElement.lowercase],
                passwordCanContain[PasswordElement.uppercase],
                passwordCanContain[PasswordElement.numbers], passwordCanContain[PasswordElement.specialChars],
                passwordMustContainAtLeast[PasswordElement.lowercase],
                passwordMustContainAtLeast[PasswordElement.uppercase],
                passwordMustContainAtLeast[PasswordElement.numbers],
                passwordMustContainAtLeast[PasswordElement.specialChars]);
        }

        /// <summary>
        /// Generate a random password. canContain* parameters say which type of character can be found in the password. mustContain* parameters tells which chars must be find in the password
        /// </summary>
        /// <param name="charNumber"></param>
        /// <param name="canContainLowercase"></param>
        /// <param name="canContainUpperCase"></param>
        /// <param name="canContainNumbers"></param>
        /// <param name="canContainSpecialChars"></param>
        /// <param name="mustContainLowercase"></param>
        /// <param name="mustContainUppercase"></param>
        /// <param name="mustContainNumbers"></param>
        /// <param name="mustContainSpecialChars"></param>
        /// <returns></returns>
        public static string Generate(int charNumber = 4, bool canContainLowercase = false,
            bool canContainUpperCase = true,
            bool canContainNumbers = true, bool canContainSpecialChars = false, bool mustContainLowercase = false,
            bool mustContainUppercase = false, bool mustContainNumbers = false, bool mustContainSpecialChars = false)
        {
            // A zero or negative length, a required set that isn't allowed, or no allowed set at
            // all each return string.Empty instead of throwing.
            if (charNumber <= 0)
            {
                return string.Empty;
            }

            var password = new StringBuilder(charNumber);
            using var random = RandomNumberGenerator.Create();
            if (mustContainLowercase && !canContainLowercase)
            {
                return string.Empty;
            }

            if (mustContainUppercase && !canContainUpperCase)
            {
                return string.Empty;
            }

            if (mustContainNumbers && !canContainNumbers)
            {
                return string.Empty;
            }

            if (mustContainSpecialChars && !canContainSpecialChars)
            {
                return string.Empty;
            }

            var allowedChars = new List<char>();
            if (canContainLowercase)
            {
                allowedChars.AddRange(LowercaseChars.ToCharArray().ToList());
            }

            if (canContainUpperCase)
            {
                allowedChars.AddRange(UppercaseChars.ToCharArray().ToList());
            }

            if (canContainNumbers)
            {
                allowedChars.AddRange(NumberChars.ToCharArray().ToList());
            }

            if (canContainSpecialChars)
            {
                allowedChars.AddRange(SpecialChars.ToCharArray().ToList());
            }

            if (allowedChars.Count == 0)
            {
                return string.Empty;
            }

            var generatedPasswordIsCorrect = false;


            // Each pass builds a complete new candidate. The loop ends only when every required
            // set appears, so charNumber must be at least the number of required sets.
            while (!generatedPasswordIsCorrect)
            {
                password = new StringBuilder(charNumber);
                for (var i = 0; i < charNumber; i++)
                {
                    password.Append(GetRandomLetter(allowedChars, random));
                }

                // Lowercase and special characters are checked against their own strings, while
                // uppercase and digits use char.IsUpper and char.IsNumber. Because candidates come
                // only from the pool, these checks match exactly the A–Z and 0–9 sets.
                if (
                    !((mustContainLowercase && !password.ToString().Any(c => LowercaseChars.Contains(c))) ||
                      (mustContainUppercase && !password.ToString().Any(char.IsUpper)) ||
                      (mustContainNumbers && !password.ToString().Any(char.IsNumber)) ||
                      (mustContainSpecialChars && !password.ToString().Any(c => SpecialChars.Contains(c))))
                )
                {
                    generatedPasswordIsCorrect = true;
                }
            }

            return password.ToString();
        }

        private static char GetRandomLetter(IList<char> allowedChars, RandomNumberGenerator random)
        {
            var randomIndex = GetRandomIndex(allowedChars.Count, random);
            return allowedChars.ElementAt(randomIndex);
        }

        /// <summary>
        /// Returns 0 for a non-positive count, but Generate never calls it with an empty pool.
        /// </summary>
        private static int GetRandomIndex(int count, RandomNumberGenerator random)
        {
            if (count <= 0)
            {
                return 0;
            }

            var bytes = new byte[4];
            // Computes the largest multiple of count that fits in a uint. For the default pool of
            // 36 characters, limit is 4294967292, so the four highest values are redrawn and each
            // index gets exactly 119304647 of the remaining values.
            var limit = (uint.MaxValue / (uint)count) * (uint)count;
            uint value;
            do
            {
                random.GetBytes(bytes);
                value = BitConverter.ToUInt32(bytes, 0);
            } while (value >= limit);

            // Because value is below limit, the modulo is spread evenly over 0 to count-1.
            return (int)(value % (uint)count);
        }
    }
}
