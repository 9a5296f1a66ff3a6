using System;
using System.Linq;
using System.Text;

namespace Dravonor.Synapse.Helper.Encoding
{
	public static class StringUtil
	{
		/// <summary>
		/// 	Converts the raw data bytes into a String instance.
		/// </summary>
		/// <remarks>
		/// 	<para>Encoding is determined by the BOM at the beginning of the data array.</para>
		///		<para>If encoding cannot be determined by the BOM, determines if bytes are ASCII.</para>
		/// 	<para>
		/// 		If no encoding is found, falls back to
		/// 		System.Text.Encoding.UTF8.
		/// 	</para>
		/// </remarks>
		/// <param name="bytes">
		/// 	A <see cref="System.Byte[]"/> byte buffer to convert.
		/// </param>
		/// <returns>
		/// 	A <see cref="System.String"/> instance converted from its
		///		unformatted array value.
		/// </returns>
		public static string Decode (byte[] bytes)
		{
			var AltEncoding = System.Text.Encoding.UTF8;
			int skipBytes = 0;

			// attempt to match any available byte order masks
			// to determine the encoding of the provided byte data
			if (MatchEncoding(bytes, Mask.UTF8))
			{
				// A UTF-8 BOM keeps the UTF8 default and only skips its 3 bytes.
				skipBytes = Mask.UTF8.Length;
			}
			else if (MatchEncoding(bytes, Mask.UTF16BE))
			{
				AltEncoding = System.Text.Encoding.BigEndianUnicode;
				skipBytes = Mask.UTF16BE.Length;
			}
			else if (MatchEncoding(bytes, Mask.UTF16LE))
			{
				AltEncoding = System.Text.Encoding.Unicode;
				skipBytes = Mask.UTF16LE.Length;
			}
			else if (MatchEncoding(bytes, Mask.UTF32BE)
					 || MatchEncoding(bytes, Mask.UTF32LE))
			{
				// Both UTF-32 marks fall back to the little-endian UTF32 encoding.
				AltEncoding = System.Text.Encoding.UTF32;
				skipBytes = Mask.UTF32BE.Length;
			}
			else if (isASCII(bytes))
			{
				AltEncoding = System.Text.Encoding.UTF8;
			}

			// A null array throws in MatchEncoding first; an empty array gives "".
			var chars = AltEncoding.GetString (bytes.Skip(skipBytes).ToArray());

			return chars;
		}

		#region IsASCII
		private static bool MatchEncoding (byte[] bytes, byte[] bom)
		{
			var bomLength = bom.Length;

			// The data must be longer than the mark, so data that is only a mark, such as just EF
			// BB BF, does not match and the mark is decoded as a character.
			if (bytes.Length > bomLength)
			{
				var match = true;

				for (var i = 0; i < bomLength; i++)
				{
					if (bytes[i] != bom[i])
					{
						match = false;
						break;
					}
				}

				return match;
			}

			return false;
		}

		/// <summary>
		///		Determines if byte data is ASCII by comparing
		///		the high bit for each byte. High bit should
		///		never be set for ASCII encoded data.
		/// </summary>
		private static bool isASCII (byte[] data)
		{
			// True for an empty array.
			return !data.Any (b => (b & 0x80) != 0);
		}

		#endregion


	}
}
