using System;
using System.Linq;
using System.Text;

namespace Dravonor.Synapse.Shared.Extensions
{
    public static class StringExtensions
    {
        /// <summary>
        /// This method takes a string value and scrambles it by swapping bytes based on a mathmatical algorithm
        /// </summary>
        /// <param name="value">The value to be scrambled</param>
        /// <param name="iterations">The number of times the value should be run through the scramble algorithm</param>
        /// <returns>The scramble string value</returns>
        public static string Scramble(this string value, int iterations = 1)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(value);

            int l = value.Length;
            int s = value.Length / 2;
            int x = 0;
            int y = 0;

            for (int k = 0; k < iterations; k++)
            {
                for (int i = 0; i < s; i++)
                {
                    byte temp = bytes[i];
                    x = ((i * i) + s) % l;
                    bytes[i] = bytes[x];
                    bytes[x] = temp;
                }
                // The middle index s is skipped in both loops. Unscramble replays the same swaps
                // in reverse order, so the two must change together.
                for (int i = l - 1; i > s; i--)
                {
                    byte temp = bytes[i];
                    x = ((i * i * i) + s) % l;
                    bytes[i] = bytes[x];
                    bytes[x] = temp;
                    y++;
                }
            }

            return Encoding.ASCII.GetString(bytes);
        }

        /// <summary>
        /// This method takes a string value and unscrambles it by swapping bytes based on a mathmatical algorithm
        /// </summary>
        /// <param name="value">The value to be scrambled</param>
        /// <param name="iterations">The number of times the value has been run through the scramble algorithm</param>
        /// <returns>The unscramble string value</returns>
        public static string Unscramble(this string value, int iterations = 1)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(value);

            int l = value.Length;
            int s = value.Length / 2;
            int x = 0;
            int y = 0;

            for (int k = 0; k < iterations; k++)
            {
                for (int i = s + 1; i < l; i++)
                {
                    byte temp = bytes[i];
                    x = ((i * i * i) + s) % l;
                    bytes[i] = bytes[x];
                    bytes[x] = temp;
                    y++;
                }

                for (int i = s - 1; i > -1; i--)
                {
                    byte temp = bytes[i];
                    x = ((i * i) + s) % l;
                    bytes[i] = bytes[x];
                    bytes[x] = temp;
                }
            }

            return Encoding.ASCII.GetString(bytes);
        }

        /// <summary>
        /// Converts string to Unicode bytes
        /// </summary>
        /// <param name="str">String</param>
        /// <returns>The characters of the string as raw bytes</returns>
        public static byte[] ToBytes(this string str)
        {
            var bytes = new byte[str.Length * sizeof(char)];
            System.Buffer.BlockCopy(str.ToCharArray(), 0, bytes, 0, bytes.Length);
            return bytes;
        }

        /// <summary>
        /// Converts the raw bytes that <see cref="ToBytes"/> makes back to the string
        /// </summary>
        public static string ToCustomString(this byte[] bytes)
        {
            var chars = new char[bytes.Length / sizeof(char)];
            System.Buffer.BlockCopy(bytes, 0, chars, 0, chars.Length * sizeof(char));
            return new string(chars);
        }

        /// <summary>
        /// Trims .dll extension from the end of the string if it exists, otherwise returns string unchanged.
        /// </summary>
        /// <param name="value">string value</param>
        /// <returns>string value with .dll extension trimmed if present</returns>
        public static string TrimExtension(this string value)
        {
            // The case-insensitive check only decides whether to trim; the remaining characters
            // keep their original casing. Null input throws.
            if (value.ToLower().EndsWith(".dll"))
            {
                return value.Substring(0, value.Length - 4);
            }

            return value;
        }
    }
}
