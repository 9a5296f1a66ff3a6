using System;

namespace Dravonor.Synapse.Shared.Static
{
    /// <summary>
    /// Base64 with the URL alphabet and no padding, as used for JSON Web Key fields.
    /// </summary>
    public static class Base64Url
    {
        public static string Encode(byte[] arg)
        {
            // Cutting at the first '=' drops the padding; for example two bytes encode to "AAA="
            // and come out as "AAA".
            return Convert.ToBase64String(arg).Split('=')[0].Replace('+', '-').Replace('/', '_');
        }

        public static byte[] Decode(string arg)
        {
            string s = arg;
            s = s.Replace('_', '/'); // 63rd char of encoding
            s = s.Replace('-', '+'); // 62nd char of encoding

            // A length of 1 mod 4 can never come from whole bytes, so it is rejected here.
            switch (s.Length % 4) // Pad with trailing '='s
            {
                case 0: break; // No pad
                case 2: s += "=="; break; // Two pad chars
                case 3: s += "="; break; // One pad char
                default: throw new Exception("Illegal base64url string!");
            }

            return Convert.FromBase64String(s); // Standard base64 decoder
        }
    }
}
