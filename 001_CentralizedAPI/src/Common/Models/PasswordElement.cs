/*
 * The four kinds of character a password can be made of.
 */
namespace Common.Models
{
    public enum PasswordElement
    {
        lowercase,
        uppercase,
        numbers,
        specialChars
    }
}
