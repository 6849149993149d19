// Stand-in for the BLE radio: the platform's native BLE plugin and the peripherals in its range,
// a device this machine lacks. It knows nothing of RenroFen's types: ids, device types and data
// types are ints. Its caller (a test, the example) plays the peripherals; the platform class asks
// it and hears back through the callbacks it registers.
using System;
using System.Collections.Generic;

namespace BleRadio
{
	/// <summary>
	/// What the radio reports, each with the peripheral's id.
	/// </summary>
	public sealed class RadioCallbacks
	{
		public Action<int, string> Address;
		public Action<int, int, int, float, bool, bool> Full;
		public Action<int, int> Battery;
		public Action<int, float> Distance;
		public Action<int, bool> Connected;
		public Action<int, bool> Connecting;
		public Action<int, int, byte[], int> Data;
		public Action<int> Removed;
		public Action<bool> MultiMode;
	}

	public sealed class Peripheral
	{
		private int battery;
		private float distance;
		private int sequence;

		internal bool connected;

		internal Peripheral(int id, string address, int deviceType, int battery, float distance)
		{
			Id = id;
			Address = address;
			DeviceType = deviceType;
			this.battery = battery;
			this.distance = distance;
		}

		public int Id { get; }

		public string Address { get; }

		public int DeviceType { get; }

		/// <summary>
		/// When set, a connect attempt ends without a connection.
		/// </summary>
		public bool RefusesConnections { get; set; }

		public int Battery
		{
			get { return battery; }
			set { battery = value; Radio.Report(c => c.Battery?.Invoke(Id, value)); }
		}

		public float Distance
		{
			get { return distance; }
			set { distance = value; Radio.Report(c => c.Distance?.Invoke(Id, value)); }
		}

		/// <summary>
		/// Sends data with this peripheral's next sequence number; it reaches the platform only
		/// while connected, or while multi-mode is on.
		/// </summary>
		public void Send(int dataType, params byte[] data)
		{
			int seq = ++sequence;
			if (Radio.inRange.Contains(this) && (connected || Radio.multiMode))
			{
				Radio.Report(c => c.Data?.Invoke(Id, dataType, data, seq));
			}
		}

		public void LeaveRange()
		{
			if (Radio.inRange.Remove(this))
			{
				connected = false;
				Radio.Report(c => c.Removed?.Invoke(Id));
			}
		}
	}

	public static class Radio
	{
		internal static readonly List<Peripheral> inRange = new List<Peripheral>();
		internal static bool multiMode;
		private static RadioCallbacks callbacks;
		private static int nextId;

		public static bool Supported { get; set; } = true;

		public static bool Enabled { get; set; } = true;

		public static Peripheral PutInRange(string address, int deviceType, int battery, float distance)
		{
			Peripheral p = new Peripheral(++nextId, address, deviceType, battery, distance);
			inRange.Add(p);
			Announce(p);
			return p;
		}

		/// <summary>
		/// The platform class registers when it initializes, and hears of every peripheral
		/// already in range.
		/// </summary>
		public static void Register(RadioCallbacks platform)
		{
			callbacks = platform;
			foreach (Peripheral p in inRange) Announce(p);
		}

		public static void Unregister(RadioCallbacks platform)
		{
			if (callbacks == platform) callbacks = null;
		}

		/// <summary>
		/// True for a peripheral in range while Bluetooth is on; it then reports the peripheral
		/// connected, or, for one that refuses, that connecting ended.
		/// </summary>
		public static bool Connect(int id)
		{
			Peripheral p = inRange.Find(x => x.Id == id);
			if (p == null || !Supported || !Enabled) return false;
			if (!p.RefusesConnections)
			{
				p.connected = true;
				Report(c => c.Connected?.Invoke(id, true));
			}
			Report(c => c.Connecting?.Invoke(id, false));
			return true;
		}

		public static void Disconnect(int id)
		{
			Peripheral p = inRange.Find(x => x.Id == id);
			if (p != null)
			{
				p.connected = false;
				Report(c => c.Connected?.Invoke(id, false));
			}
		}

		public static void SetMultiMode(bool enabled)
		{
			multiMode = enabled;
			Report(c => c.MultiMode?.Invoke(enabled));
		}

		private static void Announce(Peripheral p)
		{
			Report(c => c.Full?.Invoke(p.Id, p.DeviceType, p.Battery, p.Distance, p.connected, false));
			Report(c => c.Address?.Invoke(p.Id, p.Address));
		}

		internal static void Report(Action<RadioCallbacks> report)
		{
			if (callbacks != null) report(callbacks);
		}
	}
}
