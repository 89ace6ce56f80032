using System.Collections.Generic;

namespace Common.Client.Extensions
{
    public static class ByteArrayExtensions
    {
        /// <summary>
        /// Every index at which pattern starts in self, in increasing order; empty when it does not
        /// occur or when either array is empty.
        /// </summary>
        public static int[] Locate(this byte[] self, byte[] pattern)
        {
            var indexes = new List<int>();
            if (self == null || pattern == null || self.Length == 0 || pattern.Length == 0)
            {
                return indexes.ToArray();
            }

            for (int i = 0; i <= self.Length - pattern.Length; i++)
            {
                int j = 0;
                while (j < pattern.Length && self[i + j] == pattern[j])
                {
                    j++;
                }

                if (j == pattern.Length)
                {
                    indexes.Add(i);
                }
            }

            return indexes.ToArray();
        }
    }
}
