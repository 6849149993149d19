/*
 * Tests for the BLE platform layer against a simulated radio: each test places peripherals with
 * Put, advances the engine with Engine.RunFrame so pending radio activity is delivered, and then
 * checks events, device state and channel messages. Handlers attached to the static BLE events are
 * detached before the asserts, so a failing assert cannot leave them attached.
 */
using System.Collections.Generic;
using UnityEngine;
using Xunit;

namespace RenroFen.Tests
{
	public class PlatformTests : RadioTest
	{
		[Fact]
		public void PeripheralInRangeIsDetectedOnceItsAddressIsKnown()
		{
			var detected = new List<BLEDevice>();
			BLEDeviceCallback onDetected = d => detected.Add(d);
			BLE.DeviceDetected += onDetected;
			// The count is taken first because devices from other tests may already be registered,
			// so only the increase of one is checked.
			int before = BLE.DeviceCount;

			var reader = Put("10:00:00:01", BLEDeviceType.RalvonexReader, 64, 2.5f);
			Engine.RunFrame();
			// Changing battery and distance after the first frame checks that the next frame
			// updates the existing device and raises no second DeviceDetected.
			reader.Battery = 20;
			reader.Distance = 4f;
			Engine.RunFrame();
			BLE.DeviceDetected -= onDetected;

			BLEDevice device = Assert.Single(detected);
			Assert.Equal("10:00:00:01", device.Address);
			Assert.Equal(before + 1, BLE.DeviceCount);
			Assert.Same(device, Device("10:00:00:01"));
			Assert.Equal(BLEDeviceType.RalvonexReader, device.DeviceType);
			Assert.Equal(20, device.Battery);
			Assert.Equal(4f, device.Distance);
		}

		[Fact]
		public void ConnectDisconnectAndRemovalRaiseTheirEvents()
		{
			var heard = new List<string>();
			BLEDeviceCallback connected = d => heard.Add("BLE connected " + d.Address);
			BLEDeviceCallback failed = d => heard.Add("BLE failed " + d.Address);
			BLEDeviceCallback disconnected = d => heard.Add("BLE disconnected " + d.Address);
			BLEDeviceCallback removed = d => heard.Add("BLE removed " + d.Address);
			BLE.DeviceConnected += connected;
			BLE.DeviceFailedToConnect += failed;
			BLE.DeviceDisconnected += disconnected;
			BLE.DeviceRemoved += removed;

			var reader = Put("10:00:00:02", BLEDeviceType.RalvonexReader);
			// Connect on this pen still returns true, but the frame ends with
			// DeviceFailedToConnect and IsConnecting cleared.
			Put("10:00:00:03", BLEDeviceType.RalvonexPen).RefusesConnections = true;
			Engine.RunFrame();
			BLEDevice device = Device("10:00:00:02"), pen = Device("10:00:00:03");
			// The expected order on the last assert shows this per-device handler runs before the
			// global DeviceConnected event.
			device.Connected += d => heard.Add("device connected");

			Assert.True(device.Connect());
			Assert.True(device.IsConnecting);
			Assert.True(pen.Connect());
			Engine.RunFrame();
			Assert.True(device.IsConnected);
			Assert.False(device.IsConnecting);
			Assert.False(pen.IsConnecting);

			device.Disconnect();
			Engine.RunFrame();
			reader.LeaveRange();
			Engine.RunFrame();

			BLE.DeviceConnected -= connected;
			BLE.DeviceFailedToConnect -= failed;
			BLE.DeviceDisconnected -= disconnected;
			BLE.DeviceRemoved -= removed;
			Assert.Equal(new[] { "device connected", "BLE connected 10:00:00:02", "BLE failed 10:00:00:03", "BLE disconnected 10:00:00:02", "BLE removed 10:00:00:02" }, heard);
			Assert.Null(Device("10:00:00:02"));
		}

		[Fact]
		public void DataFromConnectedDevicesReachesEventsAndChannels()
		{
			var nfc = Support.Listen("NFC");
			var ble = Support.Listen("BLE");
			var reader = Put("10:00:00:04", BLEDeviceType.RalvonexReader);
			var pen = Put("10:00:00:05", BLEDeviceType.RalvonexPen);
			Engine.RunFrame();
			BLEDevice readerDevice = Device("10:00:00:04");
			readerDevice.Connect();
			Device("10:00:00:05").Connect();
			Engine.RunFrame();
			var received = new List<(BLEDevice, DeviceDataType, int)>();
			readerDevice.DataReceived += (d, type, seq, data) => received.Add((d, type, seq));
			// The sequence is negated here so entries from the global event can be told apart from
			// those of the per-device handler.
			BLEDataReceivedCallback onData = (d, type, seq, data) => received.Add((d, type, -seq));
			BLE.DeviceDataReceived += onData;

			reader.Send((int)DeviceDataType.NFCv1, 0x31, 0x32, 0x33, 0x34);
			pen.Send((int)DeviceDataType.RalvonexPen, 1, 2, 3);
			reader.Send((int)DeviceDataType.PenCoordinates, 0, 1, 0, 0, 2, 0);
			Engine.RunFrame();

			// A card the HID reader broadcast with sequence 3 is dropped when the reader's packet 3
			// brings the same bytes.
			Input.inputString = "08 FF 01 04 41 42 43 44 03\n";
			Engine.RunFrame();
			reader.Send((int)DeviceDataType.NFCv1, 0x41, 0x42, 0x43, 0x44);
			Engine.RunFrame();
			BLE.DeviceDataReceived -= onData;

			// The PenCoordinates packet and the second reader NFCv1 packet raise no event, and
			// Data and DataSequence keep the first packet's values.
			Assert.Equal(new[] { (readerDevice, DeviceDataType.NFCv1, 1), (readerDevice, DeviceDataType.NFCv1, -1), (Device("10:00:00:05"), DeviceDataType.RalvonexPen, -1) }, received);
			Assert.Equal(new byte[] { 0x31, 0x32, 0x33, 0x34 }, readerDevice.Data);
			Assert.Equal(1, readerDevice.DataSequence);
			// Both NFC channel messages carry id 1.
			Assert.Equal(new[] { 1, 1 }, nfc.ConvertAll(m => m.id));
			// The pen's bytes 1, 2, 3 reach the BLE channel as one uint value, 0x010203.
			Assert.Equal(new object[] { 0x010203u }, Assert.Single(ble).values);
		}

		[Fact]
		public void MultiModeComesBackThroughTheRadio()
		{
			var reader = Put("10:00:00:06", BLEDeviceType.RalvonexReader);
			BLE.MultiMode = true;
			// The new mode does not show at once and reads false until a frame has run.
			Assert.False(BLE.MultiMode);
			Engine.RunFrame();
			Assert.True(BLE.MultiMode);

			// In multi-mode a reader's data arrives without a connection.
			reader.Send((int)DeviceDataType.NFCv1, 0x51, 0x52, 0x53, 0x54);
			Engine.RunFrame();
			Assert.Equal(new byte[] { 0x51, 0x52, 0x53, 0x54 }, Device("10:00:00:06").Data);
		}

		[Fact]
		public void EnableRequestAnswersEachCallbackOnce()
		{
			var first = new List<bool>();
			var second = new List<bool>();
			BLE.RequestEnableBluetooth(first.Add);
			// Both lists are checked with no frame run, so each callback was answered
			// synchronously with the radio's enabled state at the time of its request.
			BleRadio.Radio.Enabled = false;
			BLE.RequestEnableBluetooth(second.Add);
			Assert.Equal(new[] { true }, first);
			Assert.Equal(new[] { false }, second);
		}

		[Fact]
		public void EmptyImplementationIsUnsupportedAndNeverConnects()
		{
			EmptyBlueImpl empty = new GameObject("empty").AddComponent<EmptyBlueImpl>();
			// The finally block destroys the temporary GameObject even when an assert throws.
			try
			{
				Assert.False(empty.IsBluetoothSupported());
				Assert.False(empty.IsBluetoothEnabled());
				Assert.False(empty.ConnectDevice(new BLEDevice("1")));
			}
			finally
			{
				Object.Destroy(empty.gameObject);
			}
		}
	}
}
