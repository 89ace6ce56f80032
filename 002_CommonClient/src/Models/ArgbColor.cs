/*
 * Holds a color as four public byte channels, alpha first, with value equality. Two instances are
 * equal when all four channels match, and the hash mixes the same four channels so equal colors
 * hash alike.
 */
using System;
namespace Common.Client.Models
{
    /// <summary>
    /// Note that this is different than the .NET Color class because we support 32-bit ARGB colors
    /// </summary>
    public class ArgbColor : IEquatable<ArgbColor>
    {
        public byte Alpha;
        public byte Red;
        public byte Green;
        public byte Blue;

        public ArgbColor(byte alpha, byte red, byte green, byte blue)
        {
            Alpha = alpha;
            Red = red;
            Green = green;
            Blue = blue;
        }

        /// <summary>
        /// Copies the four channel values, so later writes to one instance leave the other
        /// unchanged.
        /// </summary>
        public ArgbColor(ArgbColor color)
        {
            Alpha = color.Alpha;
            Red = color.Red;
            Green = color.Green;
            Blue = color.Blue;
        }

        /// <summary>
        /// Anything that is not an ArgbColor becomes null through the as-cast, so the typed
        /// overload returns false.
        /// </summary>
        public override bool Equals(object obj) => Equals(obj as ArgbColor);

        public bool Equals(ArgbColor other) =>
            other != null &&
                   Alpha == other.Alpha &&
                   Red == other.Red &&
                   Green == other.Green &&
                   Blue == other.Blue;

        public override int GetHashCode()
        {
            // Each channel is folded in by multiplying the running value and adding that channel's
            // hash, so swapping two channels changes the result.
            int hashCode = -1096401256;
            hashCode = hashCode * -1521134295 + Alpha.GetHashCode();
            hashCode = hashCode * -1521134295 + Red.GetHashCode();
            hashCode = hashCode * -1521134295 + Green.GetHashCode();
            hashCode = hashCode * -1521134295 + Blue.GetHashCode();
            return hashCode;
        }

        /// <summary>
        /// The MelvoVo orange
        /// </summary>
        public static ArgbColor MainColor = new ArgbColor(255, 254, 129, 58);
        public static readonly ArgbColor MelvoVoOrange = new ArgbColor(255, 254, 129, 58);
        public static readonly ArgbColor Grey = new ArgbColor(255, 107, 114, 128);
        public static readonly ArgbColor DarkRed = new ArgbColor(255, 139, 0, 0);
    }
}
