/*
 * Decodes raw NFC status payloads into record objects. DecodeV1 accepts exactly 4 bytes and yields
 * an integer value plus a Base32 product string. DecodeV2 accepts 12 or 24 bytes, unpacks
 * little-endian fields from the first 12, and checks byte 11 against a check byte derived through
 * ValidatorTable. Both return null for payloads of any other length, and both keep a validity flag
 * and a byte array in the shared DecodedRecord base.
 */
using System;
using System.Text;

namespace RenroFen.NFC
{
	/// <summary>
	/// Class used to decode the raw NFC data on the NFC status characteristic
	/// </summary>
	internal partial class NfcRecordDecoder
	{
		/// <summary>
		/// Decode the record as a V1 type (base32 encoded)
		/// </summary>
		/// <returns>The decoded record</returns>
		/// <param name="data">The byte array to be decoded</param>
		internal static DecodedV1 DecodeV1(byte[] data)
		{
			bool valid = data.Length == 4;
			// Length is clamped, so a longer payload is cut to its first 4 bytes before decoding.
			// A shorter payload still reaches the Base32 step, but its result is discarded at the
			// end.
			int length = Math.Min (4, data.Length);
			byte[] tmpData = new byte[length];

			// truncate the coordinate data 
			Buffer.BlockCopy (data, 0, tmpData, 0, length);

			// BitConverter reads in the platform's byte order, and needs all 4 bytes.
			uint code = valid ? BitConverter.ToUInt32 (tmpData, 0) : 0;
			string productCode = Base32.GetStringFromBase32 (tmpData);

			// create the decoded record
			DecodedV1 result = null;
			if (valid)
			{
				result = new DecodedV1 (code, productCode, valid, tmpData);
			}

			return result;
		}

		/// <summary>
		/// Decode the record as a V2 type (base32 encoded)
		/// </summary>
		/// <returns>The decoded record</returns>
		/// <param name="data">The byte array to be decoded</param>
		internal static DecodedV2 DecodeV2(byte[] data)
		{
			// Only bytes 0 through 11 are read, so the second half of a 24-byte payload is kept
			// only in Data.
			bool valid = data != null && (data.Length == 12 || data.Length == 24);

			// create the decoded record
			DecodedV2 result = null;
			if (valid)
			{
				// Fields are little-endian: bytes 34 12 at offsets 2 and 3 give toy type 0x1234,
				// and offsets 4 to 10 form a 56-bit toy code.
				ushort encoding = (ushort)((data[1] << 8) | data[0]);
				ushort toyType = (ushort)((data[3] << 8) | data[2]);
				ulong toyCode = ((ulong)data[10] << 48) | ((ulong)data[9] << 40) | ((ulong)data[8] << 32) |
					((ulong)data[7] << 24) | ((ulong)data[6] << 16) | ((ulong)data[5] << 8) | data[4];

				// since we're using version V1 encoding for now, we can compute the checksum either way
				bool checkByteMatches = false;
				byte toyTypeLow = (byte)(toyType & 0xFF);
				byte toyTypeHigh = (byte)((toyType >> 8) & 0xFF);
				byte toyTypeHash = (byte)((toyTypeLow ^ toyTypeHigh ^ 0x6D) & 0xFF);
				// Eight shifted copies of the toy code are each cut to their low byte, XORed
				// together with 0x92, and inverted, giving an index from 0 to 255 into
				// ValidatorTable.
				byte toyCodeHash = (byte)(~((((byte)toyCode) ^ ((byte)(toyCode >> 5)) ^ ((byte)(toyCode >> 12)) ^ ((byte)(toyCode >> 20)) ^
									0x92 ^ ((byte)(toyCode >> 27)) ^ ((byte)(toyCode >> 32)) ^ ((byte)(toyCode >> 40)) ^ ((byte)(toyCode >> 48))) & 0xFF) & 0xFF);
				byte toyCodeLookup = ValidatorTable[toyCodeHash];
				// XORing 0x6D again cancels the one in toyTypeHash, so the index is toyCodeLookup
				// ^ low ^ high; for toy type 0x1234 that is toyCodeLookup ^ 0x26.
				byte checkByte = ValidatorTable[toyCodeLookup ^ toyTypeHash ^ 0x6D];

				checkByteMatches = data[11] == checkByte;

				// The result's Valid is the check-byte match, not the length test, and the
				// caller's array is stored as is rather than copied.
				result = new DecodedV2 (encoding, toyType, toyCode, checkByteMatches, data);
			}

			return result;
		}



		internal class DecodedRecord
		{
			private bool valid;
			private byte[] data;

			internal DecodedRecord(bool valid, byte[] data)
			{
				this.valid = valid;
				this.data = data;
			}

			public bool Valid
			{
				get { return valid; }
			}

			public byte[] Data
			{
				get { return data; }
			}
		}

		internal class DecodedV1 : DecodedRecord
		{
			private uint productValue = 0;
			private string productCode = "";

			internal DecodedV1(uint productValue, string productCode, bool valid, byte[] data) : base(valid, data)
			{
				this.productValue = productValue;
				this.productCode = productCode;
			}

			public string ProductCode
			{
				get { return productCode; }
			}

			public uint ProductValue
			{
				get { return productValue; }
			}
		}

		internal class DecodedV2 : DecodedRecord
		{
			private ushort encodingVersion;
			private ushort toyType;
			private ulong toyCode;

			internal DecodedV2(ushort encoding, ushort toyType, ulong toyCode, bool valid, byte[] data) : base(valid, data)
			{
				this.encodingVersion = encoding;
				this.toyType = toyType;
				this.toyCode = toyCode;
			}

			public ushort Encoding
			{
				get { return encodingVersion; }
			}

			public ushort ToyType
			{
				get { return toyType; }
			}

			public ulong ToyCode
			{
				get { return toyCode; }
			}
		}

		#region Validator Table
		/// <summary>
		/// Sixteen rows of sixteen bytes. Both lookups index it with a single byte, so it must keep
		/// all 256 entries.
		/// </summary>
		private static readonly byte[] ValidatorTable = new byte[]
		{
			0xb0, 0xe5, 0xeb, 0xf5, 0x70, 0x06, 0x50, 0xa6, 0xe4, 0xc9, 0xfa, 0x81, 0x9a, 0xe7, 0x00, 0xcc,
			0x41, 0xaa, 0x9d, 0x6f, 0xf6, 0x1c, 0x8a, 0x1f, 0x69, 0x7b, 0x0f, 0xf7, 0x27, 0x38, 0xa7, 0xf8,
			0x55, 0x98, 0xed, 0x20, 0xfe, 0x71, 0x6a, 0x5c, 0x3c, 0x93, 0xad, 0x35, 0x53, 0x82, 0xdc, 0xbe,
			0x66, 0x15, 0xee, 0xd1, 0x31, 0xc7, 0x3d, 0x90, 0x52, 0xc6, 0x84, 0xf0, 0xf4, 0x56, 0x7d, 0xab,
			0x1e, 0x02, 0x2b, 0x03, 0xf3, 0xd8, 0xcb, 0xc5, 0x3e, 0x42, 0x33, 0x5f, 0x6c, 0x54, 0xc1, 0xe2,
			0x97, 0x4a, 0x88, 0x0e, 0x46, 0xcf, 0xbc, 0x87, 0x5b, 0x5a, 0xc2, 0x2d, 0xe6, 0x78, 0x64, 0xde,
			0x12, 0x01, 0x16, 0x4f, 0x57, 0xda, 0xbf, 0x8c, 0x40, 0x22, 0x96, 0xec, 0x95, 0xd6, 0x24, 0xff,
			0x05, 0x9c, 0x51, 0xa5, 0xc4, 0x72, 0x65, 0x48, 0x37, 0xa2, 0xa1, 0x9b, 0x14, 0x9f, 0xdb, 0xba,
			0xd4, 0x49, 0x45, 0x6d, 0x39, 0x76, 0x8f, 0xb6, 0x80, 0xfd, 0xc3, 0x1d, 0x32, 0xce, 0xef, 0x79,
			0x2c, 0xbd, 0x28, 0x4c, 0x1b, 0xb5, 0x11, 0xa0, 0x92, 0xc0, 0x10, 0xaf, 0x36, 0x26, 0x74, 0xa4,
			0x3f, 0xd3, 0x13, 0x47, 0x8d, 0xb4, 0xb8, 0x86, 0x08, 0x94, 0x23, 0xd2, 0xa8, 0x43, 0x0c, 0x68,
			0xb2, 0x25, 0x67, 0x58, 0x75, 0x8e, 0xa3, 0x19, 0x3a, 0xb1, 0xdd, 0x7a, 0x61, 0xe8, 0x7e, 0x5e,
			0x89, 0x21, 0xe9, 0x6b, 0xc8, 0xb3, 0xf1, 0x77, 0x09, 0xa9, 0x44, 0x85, 0x9e, 0x3b, 0xfc, 0x4e,
			0xca, 0xb7, 0x04, 0x17, 0xd5, 0x29, 0x2f, 0xbb, 0x30, 0xfb, 0x0b, 0xe3, 0xe1, 0x4d, 0x2e, 0x1a,
			0x18, 0xd7, 0x60, 0x83, 0x6e, 0xae, 0xb9, 0x07, 0x59, 0xea, 0x5d, 0xd9, 0x62, 0x0d, 0x91, 0xf2,
			0xac, 0x7f, 0xd0, 0xcd, 0xe0, 0x63, 0x7c, 0x4b, 0xf9, 0x2a, 0x34, 0x99, 0x8b, 0x0a, 0xdf, 0x73
		};
		#endregion
	}
}
