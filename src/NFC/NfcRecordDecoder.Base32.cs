using System;
using System.Text;

namespace RenroFen.NFC
{
	// class to decode base32 values to ASCII strings
	internal partial class NfcRecordDecoder
	{
		internal static class Base32
		{
			// Note: the '=' should not be used in these personalized tags since this is the padding character
			private const string BASE32_VALID_CHARS = "QAZ2WSX3EDC4RFV5TGB6YHN7UJM8K9LP";

			/// <summary>
			/// Packs bits least-significant first, five per character. A final group that would
			/// need a byte past the end is dropped, so 4 bytes give 6 characters and the top 2 bits
			/// of the last byte are not encoded.
			/// </summary>
			public static string GetStringFromBase32(byte[] bytes)
			{
				StringBuilder sb = new StringBuilder ( (int)Math.Ceiling((bytes.Length * 8.0) / 5.0) );

				byte b;
				int i, index;

				// i is one past the highest bit of the current byte that the next character uses.
				// Above 8, the character spans into the next byte.
				for(i = 5, index = 0; index < bytes.Length;)
				{
					// initialize base 32 output 'digit'
					if(i > 8)
					{
						b = (byte)(bytes[index++] >> (i - 5));
						// if we're on the last byte, we break out
						if(index == bytes.Length)
							break;
						b = (byte)(((byte)(bytes[index] << (16 - i))) >> 3 | b);
						i -= 3;
					}
					else if(i == 8)
					{
						b = (byte)(bytes[index++] >> 3);
						i -= 3;
					}
					else
					{
						b = (byte)(((byte)(bytes[index] << (8 - i))) >> 3);
						i += 5;
					}
					sb.Append (BASE32_VALID_CHARS[b]);
				}

				return sb.ToString ();
			}

			/// <summary>
			/// The check is case-sensitive, and '=' is not in the alphabet. An empty string counts
			/// as valid.
			/// </summary>
			public static bool IsValidBase32(string str)
			{
				foreach (char c in str)
				{
					if(BASE32_VALID_CHARS.IndexOf(c) == -1)
					{
						return false;
					}
				}

				return true;
			}

			public static byte[] GetBytesFromBase32(string str)
			{
				// Output is floor(length * 5 / 8) bytes, with the first character in the lowest
				// bits. For example, 6 characters carry 30 bits and give 3 bytes; fewer than 2 give none.
				byte[] output = new byte[(str.Length * 5) / 8];
				if (output.Length == 0)
				{
					return output;
				}
				if (str.Length < 3)
				{
					output[0] = (byte)(BASE32_VALID_CHARS.IndexOf (str[0]) |
									   BASE32_VALID_CHARS.IndexOf (str[1]) << 5);
					return output;
				}

				int buffer = BASE32_VALID_CHARS.IndexOf (str [0]) | (BASE32_VALID_CHARS.IndexOf (str [1]) << 5);
				int next = 2, bitsLeft = 10;
				for (int i = 0; i < output.Length; i++)
				{
					output[i] = (byte)buffer;
					buffer = (buffer >> 8);
					bitsLeft -= 8;
					while (bitsLeft < 8 && next < str.Length)
					{
						buffer |= (BASE32_VALID_CHARS.IndexOf (str[next++]) << bitsLeft);
						bitsLeft += 5;
					}
				}

				return output;
			}
		}
	}
}
