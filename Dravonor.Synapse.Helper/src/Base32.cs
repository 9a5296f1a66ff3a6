/*
 * Converts between byte arrays and Base32 text, packing each 5 bytes into 8 characters of 5 bits
 * each. ToString sizes the output from the input length, encodes whole 5-byte groups and then one
 * partial group, and can fill the tail with '='. ToBytes stops at the first '=', sizes the result
 * from the characters before it, and decodes whole 8-character groups plus one partial group. It
 * returns null if any character falls outside the alphabet. Both block helpers use goto-case
 * fallthrough, so a partial group runs only the tail of the full-group code.
 */
namespace Dravonor.Synapse.Helper
{
    /// <summary>
    /// Base32 implementation largely from https://github.com/google/google-authenticator-libpam/blob/fe94a3e177bd11ae9fdcd78eb34b1b5ce239085b/src/base32.c
    /// </summary>
    public class Base32
    {
        /// <summary>
        /// The index is the 5-bit value: 0-25 map to the letters and 26-31 to the digits 2 through
        /// 7; ValueFor is the inverse mapping.
        /// </summary>
        protected static readonly char[] Alphabet = new char[]
        {
            'A', 'B', 'C', 'D', 'E', 'F', 'G', 'H',
            'I', 'J', 'K', 'L', 'M', 'N', 'O', 'P',
            'Q', 'R', 'S', 'T', 'U', 'V', 'W', 'X',
            'Y', 'Z', '2', '3', '4', '5', '6', '7'
        };

        public static string ToString(byte[] bytes, bool pad = false)
        {
            int outputLength = 8 * (bytes.Length / 5);
            int paddingLength;
            char[] ascii;
            int i;

            // Number of '=' needed to complete an 8-character group for the leftover bytes; for
            // example, 3 leftover bytes are 24 bits, which need 5 characters, leaving 3 for
            // padding.
            switch (bytes.Length % 5)
            {
                case 1:
                    paddingLength = 6;
                    break;
                case 2:
                    paddingLength = 4;
                    break;
                case 3:
                    paddingLength = 3;
                    break;
                case 4:
                    paddingLength = 1;
                    break;
                default:
                    paddingLength = 0;
                    break;
            }

            if (paddingLength > 0)
            {
                if (pad)
                {
                    outputLength += 8;
                }
                else
                {
                    // Without padding only the characters that carry bits are emitted; for
                    // example, 8 bytes give 8 + (8 - 3) = 13 characters.
                    outputLength += 8 - paddingLength;
                }
            }

            ascii = new char[outputLength];

            for (i = 0; i < bytes.Length / 5; i++)
            {
                Base32EncodeBlock(ascii, 8 * i, bytes, 5 * i, 5);
            }

            // Encodes the leftover bytes; when the length is a multiple of 5 the block length is
            // 0, which matches no case and writes nothing, so empty input gives an empty string.
            Base32EncodeBlock(ascii, 8 * i, bytes, 5 * i, bytes.Length % 5);

            if (pad)
            {
                // Padding is written from the end backwards over the slots the partial block left
                // unfilled.
                for (i = 0; i < paddingLength; i++)
                {
                    ascii[outputLength - i - 1] = '=';
                }
            }

            return new string(ascii);
        }

        public static byte[] ToBytes(string ascii)
        {
            // Everything from the first '=' onward is ignored and never decoded.
            int pad = ascii.IndexOf('=');

            if (pad == -1)
            {
                pad = ascii.Length;
            }

            int byteLen = 5 * (pad / 8);

            // Adds the bytes carried by the leftover characters; for example, 13 characters are
            // one full group (5 bytes) plus 5 characters (3 bytes), giving 8 bytes.
            switch (pad % 8)
            {
                case 7: byteLen += 4; break;
                case 5:
                case 6: byteLen += 3; break;
                case 3:
                case 4: byteLen += 2; break;
                case 2: byteLen++; break;
            }

            byte[] bytes = new byte[byteLen];

            try
            {
                int i;

                for (i = 0; i < pad / 8; i++)
                {
                    Base32DecodeBlock(bytes, 5 * i, ascii, 8 * i, 8);
                }

                Base32DecodeBlock(bytes, 5 * i, ascii, 8 * i, pad % 8);

                return bytes;
            }
            catch (System.Exception)
            {
                // Any exception, such as ValueFor rejecting a character, makes the whole call
                // return null rather than a partly filled array.
                return null;
            }
        }

        /// <summary>
        /// Fills one group of up to 8 characters from blockLength bytes, starting at the last byte
        /// and working back to the first, while encl carries leftover high bits into the next
        /// character. In a full block, character 7 is the low 5 bits of byte 4, and character 6
        /// joins byte 4's top 3 bits with byte 3's low 2 bits.
        /// </summary>
        protected static void Base32EncodeBlock(char[] asciiOut, int asciiOff, byte[] bin, int offset, int blockLength)
        {
            int encl = 0;

            switch (blockLength)
            {
                case 5:
                    encl |= bin[offset + 4] & 0x1f;
                    asciiOut[asciiOff + 7] = Alphabet[encl];
                    encl = 0;

                    encl |= (bin[offset + 4] & 0xe0) >> 5;
                    // Falls through to the shorter cases so that a 5-byte block also fills
                    // characters 0 through 6.
                    goto case 4;
                case 4:
                    encl |= (bin[offset + 3] & 3) << 3;
                    asciiOut[asciiOff + 6] = Alphabet[encl];
                    encl = 0;

                    encl |= (bin[offset + 3] & 0x7c) >> 2;
                    asciiOut[asciiOff + 5] = Alphabet[encl];
                    encl = 0;

                    encl |= (bin[offset + 3] & 0x80) >> 7;
                    goto case 3;
                case 3:
                    encl |= (bin[offset + 2] & 0x0f) << 1;
                    asciiOut[asciiOff + 4] = Alphabet[encl];
                    encl = 0;

                    encl |= (bin[offset + 2] & 0xf0) >> 4;
                    goto case 2;
                case 2:
                    encl |= (bin[offset + 1] & 1) << 4;
                    asciiOut[asciiOff + 3] = Alphabet[encl];
                    encl = 0;

                    encl |= (bin[offset + 1] & 0x3E) >> 1;
                    asciiOut[asciiOff + 2] = Alphabet[encl];
                    encl = 0;

                    encl |= (bin[offset + 1] & 0xC0) >> 6;
                    goto case 1;
                case 1:
                    encl |= (bin[offset] & 0x07) << 2;
                    asciiOut[asciiOff + 1] = Alphabet[encl];
                    encl = 0;

                    encl |= bin[offset] >> 3;
                    asciiOut[asciiOff] = Alphabet[encl];
                    break;
            }
        }

        protected static int ValueFor(char c)
        {
            // Lower-case letters decode the same as upper case, so decoding ignores case even
            // though ToString emits upper case.
            if ('a' <= c && c <= 'z')
            {
                return (byte)(c - 'a');
            }

            if ('A' <= c && c <= 'Z')
            {
                return (byte)(c - 'A');
            }

            if ('2' <= c && c <= '7')
            {
                return (byte)(c - '2' + 26);
            }

            throw new System.Exception("Invalid Base32 character '" + c + "' encountered.");
        }

        /// <summary>
        /// Rebuilds up to 5 bytes from encl characters, again filling from the last byte backward;
        /// a count of 0 or 1 matches no case and writes nothing. With 8 characters, byte 4 is
        /// character 7's value ORed with character 6's value shifted left by 5, cut to 8 bits by
        /// the byte cast.
        /// </summary>
        protected static void Base32DecodeBlock(byte[] data, int offset, string ascii, int secondOffset, int encl)
        {
            int decl = 0;

            switch (encl)
            {
                case 8:
                    decl |= ValueFor(ascii[secondOffset + 7]);
                    decl |= ValueFor(ascii[secondOffset + 6]) << 5;
                    data[offset + 4] = (byte)decl;
                    decl = 0;
                    goto case 7;
                case 7: decl |= ValueFor(ascii[secondOffset + 6]) >> 3;
                    decl |= ValueFor(ascii[secondOffset + 5]) << 2;
                    decl |= ValueFor(ascii[secondOffset + 4]) << 7;
                    data[offset + 3] = (byte)decl;
                    decl = 0;
                    goto case 6;
                case 6:
                case 5:
                    decl |= ValueFor(ascii[secondOffset + 4]) >> 1;
                    decl |= ValueFor(ascii[secondOffset + 3]) << 4;
                    data[offset + 2] = (byte)decl;
                    decl = 0;
                    goto case 4;
                case 4: decl |= ValueFor(ascii[secondOffset + 3]) >> 4;
                    decl |= ValueFor(ascii[secondOffset + 2]) << 1;
                    decl |= ValueFor(ascii[secondOffset + 1]) << 6;
                    data[offset + 1] = (byte)decl;
                    decl = 0;
                    goto case 3;
                case 2:
                case 3:
                    decl |= ValueFor(ascii[secondOffset + 1]) >> 2;
                    decl |= ValueFor(ascii[secondOffset]) << 3;
                    data[offset] = (byte)decl;
                    break;
            }
        }
    }
}
