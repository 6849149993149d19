using BleRadio;
using UnityEngine;

namespace RenroFen
{
	/// <summary>
	/// Hidden from the component menu. Asks the platform's BLE radio, and queues each radio
	/// callback as a BLEEvent, so it runs on the next Update.
	/// </summary>
	[AddComponentMenu("")]
	[RenroFenPlatformImpl(RuntimePlatform.LinuxPlayer)]
	internal class LinuxBlueImpl : RenroFenLib
	{
		private RadioCallbacks callbacks;

		public override void Initialize ()
		{
			callbacks = new RadioCallbacks {
				Address = (id, address) => PushEvent (new BLEDeviceAddressEvent (id, address)),
				Full = (id, type, battery, distance, connected, connecting) => PushEvent (new BLEDeviceFullEvent (id, (BLEDeviceType)type, battery, distance, connected, connecting)),
				Battery = (id, battery) => PushEvent (new BLEDeviceBatteryEvent (id, battery)),
				Distance = (id, distance) => PushEvent (new BLEDeviceDistanceEvent (id, distance)),
				Connected = (id, connected) => PushEvent (new BLEDeviceConnectedEvent (id, connected)),
				Connecting = (id, connecting) => PushEvent (new BLEDeviceConnectingEvent (id, connecting)),
				Data = (id, dataType, data, sequence) => PushEvent (new BLEDeviceDataEvent (id, (DeviceDataType)dataType, data, sequence)),
				Removed = id => PushEvent (new BLEDeviceRemovedEvent (id)),
				MultiMode = enabled => PushEvent (new BLEMultiModeEvent (enabled)),
			};
			Radio.Register (callbacks);
		}

		public override void Uninitialize ()
		{
			Radio.Unregister (callbacks);
		}

		public override bool IsBluetoothSupported ()
		{
			return Radio.Supported;
		}

		public override bool IsBluetoothEnabled ()
		{
			return Radio.Enabled;
		}

		public override void SetMultiMode (bool enabled)
		{
			Radio.SetMultiMode (enabled);
		}

		public override bool ConnectDevice (BLEDevice device)
		{
			return Radio.Connect (int.Parse (device.Id));
		}

		public override void DisconnectDevice (BLEDevice device)
		{
			Radio.Disconnect (int.Parse (device.Id));
		}
	}
}
