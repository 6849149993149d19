/*
 * Checks how NFC data reaches the CalmCentral "NFC" and "BLE" channels: hex lines typed by a HID
 * reader over several frames, device data broadcast through CommunicationHelper, and the Base32
 * and version-2 record decoders underneath. Each test listens to a channel and compares the
 * (message id, values) pairs it heard.
 */
using RenroFen.NFC;
using UnityEngine;
using Xunit;

namespace RenroFen.Tests
{
	public class DataTests
	{
		/// <summary>
		/// A twelve-byte version-2 record whose last byte is the check value that the bad-check
		/// case changes.
		/// </summary>
		static readonly byte[] V2Record = { 0x01, 0x00, 0x05, 0x00, 0x11, 0x22, 0x33, 0x44, 0x00, 0x00, 0x00, 0x7B };

		/// <summary>
		/// Each string becomes one frame's keyboard input, so a reader line can arrive split over
		/// several frames.
		/// </summary>
		static void Type(params string[] framesOfKeys)
		{
			foreach (string keys in framesOfKeys)
			{
				Input.inputString = keys;
				Engine.RunFrame();
			}
		}

		[Fact]
		public void HidReaderLinesReachTheNfcChannel()
		{
			// Listening starts the communication system, and BLE with it.
			var nfc = Support.Listen("NFC");

			// One line split over three frames, with spaces, dashes, colons and lower case mixed
			// in, still gives one message, ended by the newline.
			Type("00 08 FF 01", " 04-A1:B2 c3", "D4 07\n");
			Assert.Equal(1, nfc[0].id);
			Assert.Equal(new object[] { 0xD4C3B2A1u, "AHR3RC" }, nfc[0].values);
			Assert.True(BLE.HasUsedHID);

			// A version-2 packet: ushort 5 comes from bytes 05 00, and the code 0x44332211 from
			// bytes 11 22 33 44 00 00 00 read little-endian.
			Type("10 FF 02 0C 01 00 05 00 11 22 33 44 00 00 00 7B 21\n");
			Assert.Equal(2, nfc[1].id);
			Assert.Equal(new object[] { (ushort)5, 0x44332211ul }, nfc[1].values);

			// The same sequence again, a line too short, one without the marker byte and one
			// with a wrong NFC length: nothing more.
			Type("10 FF 02 0C 01 00 05 00 11 22 33 44 00 00 00 7B 21\n", "03 FF 01\n", "08 FE 01 04 A1 B2 C3 D4 09\n", "09 FF 01 05 A1 B2 C3 D4 E5 0A\n");
			Assert.Equal(2, nfc.Count);

			// While HID input is off, a well-formed line is ignored.
			BLE.HIDInput = false;
			Type("08 FF 01 04 A1 B2 C3 D4 0B\n");
			BLE.HIDInput = true;
			Assert.Equal(2, nfc.Count);

			// A packet shorter than the NFC bytes it declares is dropped, and the next line reads
			// as it should.
			Type("02 FF 01 04 A1 B2\n", "08 FF 01 04 E1 E2 E3 E4 0C\n");
			// The following line still decodes, with bytes E1 E2 E3 E4 read little-endian.
			Assert.Equal(new object[] { 0xE4E3E2E1u, "A7U3VB" }, nfc[2].values);
		}

		[Fact]
		public void DeviceDataIsDecodedOntoItsChannel()
		{
			var nfc = Support.Listen("NFC");
			var ble = Support.Listen("BLE");

			CommunicationHelper.BroadcastBLEData(DeviceDataType.NFCv1, new byte[] { 0xA1, 0xB2, 0xC3, 0xD4 });
			CommunicationHelper.BroadcastBLEData(DeviceDataType.NFCv2, V2Record);
			byte[] badCheck = (byte[])V2Record.Clone();
			// Flipping one bit of the check byte makes the record fail, so it adds no message.
			badCheck[11] ^= 1;
			CommunicationHelper.BroadcastBLEData(DeviceDataType.NFCv2, badCheck);
			Assert.Equal(new[] { (1, new object[] { 0xD4C3B2A1u, "AHR3RC" }), (2, new object[] { (ushort)5, 0x44332211ul }) }, nfc);

			CommunicationHelper.BroadcastBLEData(DeviceDataType.RalvonexPen, new byte[] { 1, 2, 3 });
			CommunicationHelper.BroadcastBLEData(DeviceDataType.RalvonexPen, new byte[] { 1, 2, 3, 4 });
			CommunicationHelper.BroadcastBLEData(DeviceDataType.PenCoordinates, new byte[] { 0, 1, 0, 0, 2, 0 });
			CommunicationHelper.BroadcastBLEData(DeviceDataType.GolemArcana, new byte[] { 1, 2, 3 });
			Assert.Equal(new[] {
				(1, new object[] { 0x010203u }),
				(1, new object[] { 0x04030201u }),
				(2, new object[] { 2f, 4f }),
				(1000, new object[] { 0x030201u }),
			}, ble);
		}

		[Fact]
		public void Base32DecodesCodesOfAnyLength()
		{
			// One Base32 character carries 5 bits, too few for a byte, so it yields nothing; six
			// characters carry 30 bits, which make three whole bytes.
			Assert.Empty(NfcRecordDecoder.Base32.GetBytesFromBase32(""));
			Assert.Empty(NfcRecordDecoder.Base32.GetBytesFromBase32("Q"));
			Assert.Equal(new byte[] { 0xA1, 0xB2, 0xC3 }, NfcRecordDecoder.Base32.GetBytesFromBase32("AHR3RC"));
		}

		[Fact]
		public void V2ToyCodeKeepsEveryByteInItsPlace()
		{
			byte[] a = { 1, 0, 0x34, 0x12, 0, 0, 0, 0x80, 0x01, 0, 0xDE, 0 };
			byte[] b = (byte[])a.Clone();
			b[8] = 0x02;
			ulong codeA = NfcRecordDecoder.DecodeV2(a).ToyCode;
			Assert.NotEqual(codeA, NfcRecordDecoder.DecodeV2(b).ToyCode);
			// Bytes 4 to 10 (00 00 00 80 01 00 DE), read little-endian, give 0xDE000180000000, so
			// changing byte 8 changes the code.
			Assert.Equal(0xDE0001_80000000ul, codeA);

			byte[] record = { 0x01, 0x00, 0x34, 0x12, 0x78, 0x56, 0x34, 0x12, 0x9A, 0xBC, 0xDE, 0xB6 };
			NfcRecordDecoder.DecodedV2 v2 = NfcRecordDecoder.DecodeV2(record);
			Assert.True(v2.Valid);
			Assert.Equal(0xDEBC9A12345678ul, v2.ToyCode);
		}
	}
}
