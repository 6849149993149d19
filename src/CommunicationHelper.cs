/*
 * Turns raw device payloads into messages on the CalmCentral communication system. The static
 * constructor registers a module user and finds or creates one BLE channel and one NFC channel.
 * BroadcastBLEData then picks a decoder by data type: NFC records go through NfcRecordDecoder and
 * pen payloads through the byte-packing helpers below. The result is broadcast on the matching
 * channel with a per-channel message ID.
 */
using System;
using UnityEngine;
using CalmCentral;
using GaldeVio;
using RenroFen.NFC;

namespace RenroFen
{
	[CommunicationInitializer]
	internal static class CommunicationHelper
	{
		private const string COM_MODULE = "RenroFenModule";
		private const string BLE_CHANNEL_NAME = "BLE";

		/// <summary>
		/// Message IDs are scoped per channel, so ID 1 here does not collide with
		/// NFC_SCAN_V1_MSG_ID on the NFC channel.
		/// </summary>
		private const int BLE_BADAPEN_MSG_ID       = 1;
		private const int BLE_COORDINATE_MSG_ID    = 2;
		private const int BLE_GOLEMARCANAPEN_MSG_ID = 1000;

		private const string NFC_CHANNEL_NAME = "NFC";

		private const int NFC_SCAN_V1_MSG_ID = 1;
		private const int NFC_SCAN_V2_V3_MSG_ID = 2;

		static ComUser user;
		static ComChannel bleChannel;
		static ComChannel nfcChannel;

		static CommunicationHelper()
		{
			user = Communicator.RegisterUser (COM_MODULE);
			// A failed registration is only logged: the channels are still looked up, and later
			// broadcasts pass the null user along.
			if (user == null)
			{
				Debug.LogError ("Unable to register RenroFen into the CalmCentral communication system.");
			}

			bleChannel = Communicator.FindOrCreateChannel (BLE_CHANNEL_NAME);
			nfcChannel = Communicator.FindOrCreateChannel (NFC_CHANNEL_NAME);
		}

		internal static void BroadcastBLEData(DeviceDataType dataType, byte[] data)
		{
			// Any exception from decoding or broadcasting is logged and swallowed, so a malformed
			// payload never reaches the caller. Data types not listed below are ignored.
			try
			{
				if (dataType == DeviceDataType.NFCv1)
				{
					NfcRecordDecoder.DecodedV1 info = NfcRecordDecoder.DecodeV1 (data);
					// DecodeV1 returns null unless the payload is exactly 4 bytes, which is why
					// null is checked before Valid.
					if (info != null && info.Valid && nfcChannel != null)
					{
						nfcChannel.Broadcast (user, NFC_SCAN_V1_MSG_ID, info.ProductValue, info.ProductCode);
					}
				}
				else if (dataType == DeviceDataType.NFCv2)
				{
					NfcRecordDecoder.DecodedV2 info = NfcRecordDecoder.DecodeV2 (data);
					if (info != null && info.Valid && nfcChannel != null)
					{
						nfcChannel.Broadcast (user, NFC_SCAN_V2_V3_MSG_ID, info.ToyType, info.ToyCode);
					}
				}
				else if (dataType == DeviceDataType.RalvonexPen)
				{
					if (bleChannel != null)
					{
						uint OID = GetOID (data);

						bleChannel.Broadcast (user, BLE_BADAPEN_MSG_ID, OID);
					}
				}
				else if (dataType == DeviceDataType.PenCoordinates)
				{
					if (bleChannel != null)
					{
						float coordinateX = GetCoordinateX (data);
						float coordinateY = GetCoordinateY (data);

						bleChannel.Broadcast (user, BLE_COORDINATE_MSG_ID, coordinateX, coordinateY); 
					}
				}
				else if (dataType == DeviceDataType.GolemArcana)
				{
					if (bleChannel != null)
					{
						uint OID = GetOIDGA (data);

						bleChannel.Broadcast (user, BLE_GOLEMARCANAPEN_MSG_ID, OID);
					}
				}

			}
			catch (Exception exc)
			{
				Debug.LogException (exc);
			}
		}

		private static uint GetOID(byte[] data)
		{
			uint result = 0;

			// Three bytes are packed big-endian. Any other length packs up to the first four bytes
			// little-endian, so 01 02 03 04 gives 0x04030201, while 01 02 03 gives 0x010203.
			if (data.Length == 0)
			{
				return result;
			}
			else if (data.Length == 3)
			{
				// if data length is 3, we're running in legacy mode
				result |= ((uint)(data[0])) << 16;
				result |= ((uint)(data[1])) << 8;
				result |= ((uint)(data[2]));
			}
			else
			{
				int length = Mathf.Min (data.Length, 4);
				for (int i = length - 1; i >= 0; --i)
				{
					result |= ((uint)(data[i])) << (i * 8);
				}
			}

			return result;
		}

		private static float GetCoordinateX(byte[] data)
		{
			uint result = 0;

			// Expects six bytes. X is the first three as a big-endian 24-bit value divided by 128,
			// so 00 01 00 gives 256 / 128 = 2.0; any other length yields 0.
			if (data.Length != 6)
			{
				return result;
			}

			result |= ((uint)(data[0])) << 16;
			result |= ((uint)(data[1])) << 8;
			result |= ((uint)(data[2]));

			return result / 128f;
		}

		private static float GetCoordinateY(byte[] data)
		{
			uint result = 0;

			if (data.Length != 6)
			{
				return result;
			}

			result |= ((uint)(data[3])) << 16;
			result |= ((uint)(data[4])) << 8;
			result |= ((uint)(data[5]));

			return result / 128f;
		}

		private static uint GetOIDGA(byte[] data)
		{
      		// Always little-endian over at most four bytes, even for 3-byte input, so 01 02 03
      		// gives 0x030201 rather than GetOID's 0x010203.
      		if (data.Length == 0)
			{
				return 0;
			}

			int length = Mathf.Min (data.Length, 4);
			uint result = 0;

			for (int i = 0; i < length; ++i)
			{
				result |= ((uint)(data[i])) << (i * 8);
			}

			return result;
		}
	}	
}
