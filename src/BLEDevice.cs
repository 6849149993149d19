/*
 * Holds the state of one discovered device and raises its events, and defines the replay events
 * that record a platform callback for later use. The platform component creates each BLEDevice by
 * id and updates it through internal setters. The IsConnected and IsConnecting setters raise
 * events only on a change, first to the device's own handlers and then to the matching global
 * event on BLE. Accepted data is stored as the latest packet, broadcast through
 * CommunicationHelper and raised at both levels. Each replay event stores one callback's
 * arguments, and its Execute passes them to the matching RenroFenLib method.
 */
using System;
using UnityEngine;

namespace RenroFen {
	#region Device
	
	public sealed class BLEDevice {
		#region var/prop
		#region const/ref
		/// <summary>
		/// Key under which the platform component stores this device in its map; it stays fixed for
		/// the device's lifetime.
		/// </summary>
		private readonly string id;
		#endregion
		#region address
		/// <summary>
		/// Starts empty, and the global detected and removed events fire for this device only once
		/// it holds a non-empty value.
		/// </summary>
		private string address = "";
		public string Address {
			get { return address; }
			internal set { address = value; }
		}
		#endregion
		#region device type
		private BLEDeviceType deviceType;
		public BLEDeviceType DeviceType {
			get { return deviceType; }
			internal set { deviceType = value; }
		}
		#endregion
		#region battery
		private int battery;
		public int Battery {
			get { return battery; }
			internal set { battery = value; }
		}
		#endregion
		#region distance
		private float distance;
		public float Distance {
			get { return distance; }
			internal set { distance = value; }
		}
		#endregion
		#region connected
		private bool connected;
		public bool IsConnected {
			get { return connected; }
			// Events fire only when the value changes, so a repeated report raises nothing.
			internal set {
				if (connected != value) {
					connected = value;
					
					if (connected) {
						OnConnectedInvoke();
					} else {
						OnDisconnectedInvoke();
					}
				}
			}
		}
		#endregion
		#region connecting
		private bool connecting;
		public bool IsConnecting {
			get { return connecting; }
			// When connecting turns off while not connected, the attempt counts as failed. Callers
			// must therefore set IsConnected before clearing IsConnecting: for a device going from
			// connecting to connected, the reverse order would raise FailedToConnect first.
			internal set {
				if (connecting != value) {
					connecting = value;
					if (!connected && !connecting) {
						OnFailedConnectToDeviceInvoke();
					}
				}
			}
		}
		#endregion
		#region data received (old)
		/// <summary>
		/// Polling view of the latest accepted packet, false until the first packet arrives.
		/// </summary>
		public bool HasData {
			get { return currentData != null; }
		}
		
		public int DataSequence {
			get { return currentDataSequence; }
		}
		
		public byte[] Data {
			get { return currentData; }
		}
		
		/// <summary>
		/// Starts at -1, so before any packet it matches no sequence of 0 or above, including those
		/// that AnalyzeInput compares against.
		/// </summary>
		private int currentDataSequence = -1;
		
		private byte[] currentData;
		#endregion
		#region Events
		
		public event BLEDeviceCallback Connected {
			add { connectedInvoker += value; }
			remove { connectedInvoker -= value; }
		}
		private BLEDeviceCallback connectedInvoker;
		private void OnConnectedInvoke() {
			try {
				// Per-device handlers run first. If one throws, the exception is logged and the
				// global event below is still raised.
				BLEDeviceCallback c = connectedInvoker;
				if (c != null) {
					c(this);
				}
			} catch (Exception exc) {
				Debug.LogException(exc);
			}
			BLE.OnDeviceConnectedInvoke(this);
		}
		
		public event BLEDeviceCallback Disconnected {
			add { disconnectedInvoker += value; }
			remove { disconnectedInvoker -= value; }
		}
		private BLEDeviceCallback disconnectedInvoker;
		private void OnDisconnectedInvoke() {
			try {
				BLEDeviceCallback c = disconnectedInvoker;
				if (c != null) {
					c(this);
				}
			} catch (Exception exc) {
				Debug.LogException(exc);
			}
			BLE.OnDeviceDisconnectedInvoke(this);
		}
		
		public event BLEDeviceCallback FailedToConnect {
			add { failedToConnectInvoker += value; }
			remove { failedToConnectInvoker -= value; }
		}
		private BLEDeviceCallback failedToConnectInvoker;
		private void OnFailedConnectToDeviceInvoke() {
			try {
				BLEDeviceCallback c = failedToConnectInvoker;
				if (c != null) {
					c(this);
				}
			} catch (Exception exc) {
				Debug.LogException(exc);
			}
			BLE.OnDeviceFailedToConnectInvoke(this);
		}
		
		public event BLEDataReceivedCallback DataReceived {
			add { dataReceivedInvoker += value; }
			remove { dataReceivedInvoker -= value; }
		}
		private BLEDataReceivedCallback dataReceivedInvoker;
		private void OnDataReceivedInvoke(DeviceDataType dataType, int sequence, byte[] data) {
			try {
				BLEDataReceivedCallback c = dataReceivedInvoker;
				if (c != null) {
					c(this, dataType, sequence, data);
				}
			} catch (Exception exc) {
				Debug.LogException(exc);
			}
			BLE.OnDeviceDataReceivedInvoke(this, dataType, sequence, data);
		}
		#endregion
		#endregion
		/// <summary>
		/// Only the platform component creates devices, one per id.
		/// </summary>
		internal BLEDevice(string id) {
			this.id = id;
		}
		
		public string Id { get { return id; } }
		
		internal bool OnReceivedData(DeviceDataType dataType, int sequence, byte[] data) {
			if (SupportsDataType(dataType)) {
				// The check requires both the sequence and the bytes to match the last HID packet,
				// and a match returns false without storing or broadcasting anything.
				if (deviceType == BLEDeviceType.RalvonexReader && RenroFenBase.HIDSequence == sequence && RenroFenBase.CompareData(data, RenroFenBase.HIDData)) {
					//Don't add the same data twice, it has already been updated through the HID process
					return false;
				}
				// Stored before the events run so that handlers reading Data or DataSequence see
				// the new packet.
				currentDataSequence = sequence;
				currentData = data;
				CommunicationHelper.BroadcastBLEData(dataType, data);
				OnDataReceivedInvoke(dataType, sequence, data);
				return true;
			} else {
				// A device whose type is unset or not listed in SupportsDataType rejects every
				// packet; the packet is logged and false is returned.
				Debug.LogError("Received unsupported data type for device ["+deviceType+"]: "+dataType);
			}
			return false;
		}
		
		private bool SupportsDataType(DeviceDataType dataType) {
			// Each device type accepts only its own data types, and any other device type accepts
			// none.
			if (deviceType == BLEDeviceType.RalvonexReader) {
				return dataType == DeviceDataType.NFCv1 || dataType == DeviceDataType.NFCv2;
			}
			if (deviceType == BLEDeviceType.RalvonexPen) {
				return dataType == DeviceDataType.RalvonexPen || dataType == DeviceDataType.PenCoordinates;
			}
			if (deviceType == BLEDeviceType.GolemArcanaPen) {
				return dataType == DeviceDataType.GolemArcana;
			}
			return false;
		}
		
		public bool Connect() {
			// Returns false without calling the platform while a connection exists or is pending.
			if (!connected && !connecting) {
				bool success = BLE.ConnectDevice(this);
				if (success) {
					// Sets the field rather than the property, so no event fires here. The
					// platform's later connected or connecting report raises Connected or
					// FailedToConnect.
					connecting = true;
				}
				return success;
			}
			return false;
		}
		
		public void Disconnect() {
			// With neither flag set there is nothing to end, so the platform is not called.
			if (connected || connecting) {
				BLE.DisconnectDevice(this);
			}
		}
		
		public override string ToString() {
			// For example, address "AA:BB" with type RalvonexPen gives "AA:BB [RalvonexPen]".
			return string.Format("{0} [{1}]", address, deviceType);
		}
	}
	
	#endregion
	#region BLEReplayEvents
	
	/// <summary>
	/// Replay events capture one platform callback each and re-apply it to a RenroFenLib later. The
	/// int constructors convert a numeric id to the string key used in deviceMap.
	/// </summary>
	internal class BLEDeviceAddressEvent : BLEEvent {
		private readonly string device;
		private readonly string address;
		
		public BLEDeviceAddressEvent(int device, string address) :this(device.ToString(), address) {}
		
		public BLEDeviceAddressEvent(string device, string address) {
			this.device = device;
			this.address = address;
		}
		
		public override void Execute(RenroFenLib callbackObject) {
			callbackObject.OnDeviceAddressEvent(device, address);
		}
	}
	
	internal class BLEDeviceBatteryEvent : BLEEvent {
		private readonly string device;
		private readonly int battery;
		
		public BLEDeviceBatteryEvent(int device, int battery) :this(device.ToString(), battery) {}
		
		public BLEDeviceBatteryEvent(string device, int battery) {
			this.device = device;
			this.battery = battery;
		}
		
		public override void Execute(RenroFenLib callbackObject) {
			callbackObject.OnDeviceBatteryEvent(device, battery);
		}
	}
	
	internal class BLEDeviceConnectedEvent : BLEEvent {
		private readonly string device;
		private readonly bool connected;
		
		public BLEDeviceConnectedEvent(int device, bool connected) :this(device.ToString(), connected) {}
		
		public BLEDeviceConnectedEvent(string device, bool connected) {
			this.device = device;
			this.connected = connected;
		}
		
		public override void Execute(RenroFenLib callbackObject) {
			callbackObject.OnDeviceConnectedEvent(device, connected);
		}
	}
	
	internal class BLEDeviceConnectingEvent : BLEEvent {
		private readonly string device;
		private readonly bool connecting;
		
		public BLEDeviceConnectingEvent(int device, bool connecting) :this(device.ToString(), connecting) {}
		
		public BLEDeviceConnectingEvent(string device, bool connecting) {
			this.device = device;
			this.connecting = connecting;
		}
		
		public override void Execute(RenroFenLib callbackObject) {
			callbackObject.OnDeviceConnectingEvent(device, connecting);
		}
	}
	
	internal class BLEDeviceDataEvent : BLEEvent {
		private readonly string device;
		private readonly DeviceDataType dataType;
		private readonly int sequence;
		private readonly byte[] data;
		
		/// <summary>
		/// The constructors take data before sequence, while Execute passes sequence before data,
		/// so argument order differs between creation and replay.
		/// </summary>
		public BLEDeviceDataEvent(int device,  DeviceDataType dataType, byte[] data, int sequence) : this(device.ToString(), dataType, data, sequence) {}
		
		public BLEDeviceDataEvent(string device,  DeviceDataType dataType, byte[] data, int sequence) {
			this.device = device;
			this.dataType = dataType;
			this.sequence = sequence;
			this.data = data;
		}
		
		public override void Execute(RenroFenLib callbackObject) {
			callbackObject.OnDeviceDataEvent(device, dataType, sequence, data);
		}
	}
	
	internal class BLEDeviceDistanceEvent : BLEEvent {
		private readonly string device;
		private readonly float distance;
		
		public BLEDeviceDistanceEvent(int device, float distance) :this(device.ToString(), distance) {}
		
		public BLEDeviceDistanceEvent(string device, float distance) {
			this.device = device;
			this.distance = distance;
		}
		
		public override void Execute(RenroFenLib callbackObject) {
			callbackObject.OnDeviceDistanceEvent(device, distance);
		}
	}
	
	/// <summary>
	/// Carries a whole device snapshot, which Execute sends to OnDeviceAllEvent.
	/// </summary>
	internal class BLEDeviceFullEvent : BLEEvent {
		private readonly string device;
		private readonly BLEDeviceType deviceType;
		private readonly int battery;
		private readonly float distance;
		private readonly bool connected;
		private readonly bool connecting;
		
		public BLEDeviceFullEvent(int device, BLEDeviceType deviceType, int battery, float distance, bool connected, bool connecting) :this(device.ToString(), deviceType, battery, distance, connected, connecting) {}
		
		public BLEDeviceFullEvent(string device, BLEDeviceType deviceType, int battery, float distance, bool connected, bool connecting) {
			this.device = device;
			this.deviceType = deviceType;
			this.battery = battery;
			this.distance = distance;
			this.connected = connected;
			this.connecting = connecting;
		}
		
		public override void Execute(RenroFenLib callbackObject) {
			callbackObject.OnDeviceAllEvent(device, deviceType, battery, distance, connected, connecting);
		}
	}
	
	internal class BLEDeviceRemovedEvent : BLEEvent {
		private readonly string device;
		
		public BLEDeviceRemovedEvent(int device) :this(device.ToString()) {}
		
		public BLEDeviceRemovedEvent(string device) {
			this.device = device;
		}
		
		public override void Execute(RenroFenLib callbackObject) {
			callbackObject.OnRemoveDeviceEvent(device);
		}
	}
	
	internal class BLEDeviceShutdownEvent : BLEEvent {
		private readonly string device;
		private readonly DeviceShutdownType type;
		
		public BLEDeviceShutdownEvent(int device, DeviceShutdownType type) :this(device.ToString(), type) {}
		
		public BLEDeviceShutdownEvent(string device, DeviceShutdownType type) {
			this.device = device;
			this.type = type;
		}
		
		public override void Execute(RenroFenLib callbackObject) {
			callbackObject.OnDeviceShutdownEvent(device, type);
		}
	}
	
	internal class BLEDeviceTypeEvent : BLEEvent {
		private readonly string device;
		private readonly BLEDeviceType deviceType;
		
		public BLEDeviceTypeEvent(int device, BLEDeviceType deviceType) :this(device.ToString(), deviceType) {}
		
		public BLEDeviceTypeEvent(string device, BLEDeviceType deviceType) {
			this.device = device;
			this.deviceType = deviceType;
		}
		
		public override void Execute(RenroFenLib callbackObject) {
			callbackObject.OnDeviceTypeEvent(device, deviceType);
		}
	}
	
	/// <summary>
	/// Base type for the replay events; each subclass holds the values of one callback, and its
	/// Execute passes them on.
	/// </summary>
	internal abstract class BLEEvent {
		public abstract void Execute(RenroFenLib callbackObject);
	}
	
	/// <summary>
	/// Carries no device id because it replays a multi-mode status report.
	/// </summary>
	internal class BLEMultiModeEvent : BLEEvent {
		private readonly bool multiMode;
		
		public BLEMultiModeEvent(bool multiMode) {
			this.multiMode = multiMode;
		}
		
		public override void Execute(RenroFenLib callbackObject) {
			callbackObject.OnMultiModeEvent(multiMode);
		}
	}
	
	#endregion
}
