/*
 * Serves as the base component that each platform implementation extends. Subclasses implement the
 * abstract Bluetooth calls and report what the platform sees through the protected OnUpdate and
 * OnDevice methods. These look up or create a BLEDevice by id, in a list and a map kept under one
 * lock, then update it and raise its events. Unity's lifecycle drives the component: Awake
 * initializes, OnDestroy uninitializes, and Update ticks the subclass and then, while HIDInput is
 * on, reads keyboard input as hex text. A complete hex line is parsed as an NFC packet and
 * broadcast, and its sequence and bytes are kept in static fields so that the same packet arriving
 * again from a reader is not broadcast twice.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace RenroFen {
	internal abstract class RenroFenBase : MonoBehaviour {
		
		#region var/prop
		#region deviceList/deviceMap/syncObject
		/// <summary>
		/// deviceList keeps insertion order for GetDeviceList and deviceMap gives lookup by id;
		/// both always change together under syncObject.
		/// </summary>
		private List<BLEDevice> deviceList = new List<BLEDevice>();
		
		private Dictionary<string, BLEDevice> deviceMap = new Dictionary<string, BLEDevice>();
		
		private object syncObject = new object();
		#endregion
		#region msc
		/// <summary>
		/// True while an enable request awaits OnBluetoothResponse; further requests only add
		/// callbacks.
		/// </summary>
		private bool isRequestingEnableBluetooth;
		private bool multiMode;
		
		public bool MultiMode {
			get { return multiMode; }
		}
		
		public int DeviceCount {
			get { return deviceList.Count; }
		}
		
		private BluetoothResponseCallback bluetoothResponseInvoker;
		#endregion
		#region hidInput
		/// <summary>
		/// On by default, so Update reads keyboard input every frame until it is turned off.
		/// </summary>
		private bool hidInput = true;
		
		public bool HIDInput {
			get { return hidInput; }
			set { hidInput = value; }
		}
		
		public bool HasUsedHID {
			get { return hasUsedHid; }
		}
		
		private bool hasUsedHid;
		
		/// <summary>
		/// Collects the characters of the current line across frames, up to 256 of them.
		/// </summary>
		private char[] keyboardInputBuffer = new char[256];
		
		private int keyboardInputCount;
		
		/// <summary>
		/// Set while the current line has run past the buffer, until its Enter.
		/// </summary>
		private bool hasOverflow;
		
		/// <summary>
		/// Hold the sequence and bytes of the last packet taken from HID input, which
		/// BLEDevice.OnReceivedData uses to drop the same packet when a reader also reports it.
		/// </summary>
		internal static int HIDSequence = 0;
		
		internal static byte[] HIDData = null;
		#endregion
		#endregion		
		
		public abstract void Initialize();
		
		public abstract void Uninitialize();
		
		
		public abstract bool IsBluetoothSupported();
		
		public abstract bool IsBluetoothEnabled();
		
		public abstract bool ConnectDevice(BLEDevice device);
		
		public abstract void DisconnectDevice(BLEDevice device);
		
		public abstract void SetMultiMode(bool enabled);
		
		#region Unity Mono methods
		
		protected void Awake() {
			Initialize();
		}
		
		protected void OnDestroy() {
			Uninitialize();
		}
		
		/// <summary>
		/// The subclass tick runs before HID parsing in each frame.
		/// </summary>
		protected void Update() {
			OnUpdated(Time.deltaTime);
			if (hidInput) {
				UpdateHID();
			}
		}
		
		protected void OnApplicationFocus(bool focusState) {
			if (focusState) {
				OnGainedFocus();
			} else {
				OnLostFocus();
			}
		}
		#endregion
		
		/// <summary>
		/// Destroying immediately makes OnDestroy, and so Uninitialize, run while the application
		/// quits.
		/// </summary>
		protected void OnApplicationQuit() {
			DestroyImmediate(gameObject);
		}
		
		protected virtual void OnUpdated(float dt) {}
		
		protected virtual void OnGainedFocus() {}
		
		protected virtual void OnLostFocus() {}
		
		
		/// <summary>
		/// Default for platforms with no enable prompt: it answers at once with the current state,
		/// or with false when Bluetooth isn't supported.
		/// </summary>
		protected virtual void RequestEnableBluetooth() {
			if (IsBluetoothSupported()) {
				bool isEnabled = IsBluetoothEnabled(); //avoid calling IsBluetoothEnabled twice
				OnBluetoothResponse(isEnabled);
			} else {
				OnBluetoothResponse(false);
			}
		}
		
		public void RequestEnableBluetooth(BluetoothResponseCallback callback) {
			if (callback != null) {
				bluetoothResponseInvoker += callback;
			}
			// Only the first caller starts a request, and later callers share its answer.
			if (!isRequestingEnableBluetooth) {
				isRequestingEnableBluetooth = true;
				RequestEnableBluetooth();
			}
		}
		
		public BLEDevice[] GetDeviceList() {
			lock (syncObject) {
				// Returns a copy, so callers can iterate over it while devices are added or
				// removed.
				return deviceList.ToArray();
			}
		}
		
		protected void OnBluetoothResponse(bool approved) {
			// The finally drops every queued callback even if one throws, so each callback is
			// called at most once.
			isRequestingEnableBluetooth = false;
			try {
				BluetoothResponseCallback c = bluetoothResponseInvoker;
				if (c != null) {
					c(approved);
				}
			} catch (Exception exc) {
				Debug.LogException(exc);
			} finally {
				bluetoothResponseInvoker = null;
			}
		}
		
		protected void OnUpdateDeviceType(string id, BLEDeviceType deviceType) {
			bool isNew;
			// An unknown id creates a device, and the detected event then fires only if that
			// device already has an address.
			BLEDevice device = GetOrCreateDevice(id, out isNew);
			if (device != null) {
				device.DeviceType = deviceType;
				if (isNew) {
					NewDeviceDetected(device);
				}
			}
		}
		
		protected void OnUpdateDeviceBattery(string id, int battery) {
			bool isNew;
			BLEDevice device = GetOrCreateDevice(id, out isNew);
			if (device != null) {
				device.Battery = battery;
				if (isNew) {
					NewDeviceDetected(device);
				}
			}
		}
		
		protected void OnUpdateDeviceDistance(string id, float distance) {
			BLEDevice device = GetDevice(id);
			if (device != null) {
				device.Distance = distance;
			}
		}
		
		protected void OnUpdateDeviceConnected(string id, bool connected) {
			bool isNew;
			BLEDevice device = GetOrCreateDevice(id, out isNew);
			if (device != null) {
				// New devices are announced before the connection change, so handlers see the
				// device detected before Connected.
				if (isNew) {
					NewDeviceDetected(device);
				}
				device.IsConnected = connected;
			}
		}
		
		protected void OnUpdateDeviceConnecting(string id, bool connecting) {
			bool isNew;
			BLEDevice device = GetOrCreateDevice(id, out isNew);
			if (device != null) {
				device.IsConnecting = connecting;
				if (isNew) {
					NewDeviceDetected(device);
				}
			}
		}
		
		/// <summary>
		/// Type, battery and distance are set before the detected event so handlers see them.
		/// IsConnected is set before IsConnecting so that a connecting-to-connected report does not
		/// raise FailedToConnect.
		/// </summary>
		protected void OnUpdateDeviceFull(string id, BLEDeviceType deviceType, int battery, float distance, bool connected, bool connecting) {
			bool isNew;
			BLEDevice device = GetOrCreateDevice(id, out isNew);
			if (device != null) {
				device.DeviceType = deviceType;
				device.Battery = battery;
				device.Distance = distance;
				if (isNew) {
					NewDeviceDetected(device);
				}
				device.IsConnected = connected;
				device.IsConnecting = connecting;
			}
		}
		
		protected void OnDeviceRemoved(string id) {
			// Unknown ids are ignored here and for distance, unlike the other reports, which
			// create the device.
			BLEDevice device = GetDevice(id);
			if (device != null) {
				// Clearing connecting first raises FailedToConnect for a device still
				// mid-connection. Disconnected then fires if the device was connected, before the
				// removed event.
				device.IsConnecting = false;
				device.IsConnected = false;
				RemoveDevice(device);
			}
		}
		
		protected void OnDeviceDataReceived(string id, DeviceDataType dataType, int sequence, byte[] data) {
			bool isNew;
			BLEDevice device = GetOrCreateDevice(id, out isNew);
			if (device != null) {
				if (isNew) {
					NewDeviceDetected(device);
				}
				device.OnReceivedData(dataType, sequence, data);
			}
		}
		
		protected void OnMultiModeStatus(bool enabled) {
			multiMode = enabled;
		}
		
		protected void OnDeviceShutdown(string id, DeviceShutdownType shutdownType) {
		}
		
		protected void OnDeviceAddress(string id, string address) {
			bool isNew;
			BLEDevice device = GetOrCreateDevice(id, out isNew);
			if (device != null) {
				// True only when this call gives the device its first non-empty address, which is
				// when it gets announced; repeating or clearing the address announces nothing.
				bool hadNoAddress = string.IsNullOrEmpty(device.Address) && !string.IsNullOrEmpty(address);
				device.Address = address;
				if (hadNoAddress) {
					NewDeviceDetected(device);
				}
			}
		}
		
		/// <summary>
		/// A device without an address stays unannounced until OnDeviceAddress gives it one.
		/// </summary>
		private void NewDeviceDetected(BLEDevice device) {
			if (!string.IsNullOrEmpty(device.Address)) {
				BLE.OnDeviceDetectedInvoke(device);
			}
		}
		
		private BLEDevice GetDevice(string id) {
			lock (syncObject) {
				BLEDevice device;
				if (deviceMap.TryGetValue(id, out device)) {
					return device;
				}
				return null;
			}
		}
		
		private BLEDevice GetOrCreateDevice(string id, out bool isNew) {
			lock (syncObject) {
				BLEDevice device;
				if (deviceMap.TryGetValue(id, out device)) {
					isNew = false;
					return device;
				}
				
				device = new BLEDevice(id);
				deviceList.Add(device);
				deviceMap.Add(id, device);
				isNew = true;
				return device;
			}
		}
		
		private void RemoveDevice(BLEDevice device) {
			lock (syncObject) {
				deviceList.Remove(device);
				deviceMap.Remove(device.Id);
			}
			// Follows the same rule as detection, so a device that was never announced is removed
			// silently.
			if (!string.IsNullOrEmpty(device.Address)) {
				BLE.OnDeviceRemovedInvoke(device);
			}
		}
		
		internal static bool CompareData(byte[] in1, byte[] in2) {
			// Two nulls compare unequal, so HIDData, which is null at start, matches nothing.
			if (in1 == null || in2== null) {
				return false;
			}
			if (in1.Length != in2.Length) {
				return false;
			}
			bool result = true;
			for (int i = 0; i < in1.Length; i++) {
				if (in1[i] != in2[i]) {
					result = false;
					break;
				}
			}
			return result;
		}
		
		private static int GetHexValue(char hex) {
			int val = hex;
			// '0'-'9' give 0-9 and 'A'-'F' or 'a'-'f' give 10-15; for example, 'F' (70) minus 55
			// is 15. Callers filter the input to these characters first.
			return val - (val < 58 ? 48 : (val < 97 ? 55 : 87));
		}
		
		private static byte[] ConvertToBytes(string hexInput) {
			byte[] value = null;
			// A trailing odd character is ignored, and fewer than two characters return null. For
			// example, "0aFf" gives {0x0A, 0xFF}.
			int length = hexInput.Length / 2;
			if (length > 0) {
				value = new byte[length];
				for (int i = 0; i < length; ++i) {
					value[i] = (byte)((GetHexValue(hexInput[i << 1]) << 4) + (GetHexValue(hexInput[(i << 1) + 1])));
				}
			}
			return value;
		}
		
		private void AnalyzeInput(byte[] data) {
			// Byte 0 is the declared payload length. Fewer bytes than declared, or than the
			// header and the NFC bytes that byte 3 declares, are rejected; extra bytes are allowed.
			int length = data[0];
			int totalLength = data.Length - 1; //the index starts from 0, so remove the offset 1.
			if (totalLength < length || totalLength < 3 || totalLength < 3 + data[3]) {
				Debug.Log(string.Format("Data length mismatch: {0} != {1}", totalLength, length));
				return;
			}
			
			if (data[1] != 0xFF) {
				Debug.Log(string.Format("Data isn't valid, manufacturer data identifier wrong: {0}", data[1]));
				return;
			}
			
			int version = data[2];
			
			//0xFF identifier + 4 bytes of nfc data + padding = 14
			
			int nfcLength = data[3];
			
			// Version 1 must declare 4 NFC bytes and version 2 must declare 12, and any other
			// version is rejected below.
			if (version == 1 && nfcLength != 4) {
				Debug.Log(string.Format("Nfc data version 1, invalid length: {0}", nfcLength));
				return;
			}
			
			//0xFF identifier + 12 bytes of nfc data + padding = 22
			if (version == 2 && nfcLength != 12) {
				Debug.Log(string.Format("Nfc data version 2, invalid length: {0}", nfcLength));
				return;
			}
			
			if (version != 1 && version != 2) {
				Debug.Log(string.Format("Nfc data format isn't valid: {0} {1}", version, nfcLength));
				return;
			}
			
			int sequenceNumber = 0;
			
			// The sequence byte follows the NFC bytes and is optional, defaulting to 0. For
			// example, version 1 bytes {08, FF, 01, 04, b0, b1, b2, b3, 07} give totalLength 8,
			// which is above 7, so the sequence is data[8] = 7.
			if (totalLength > 3+nfcLength) {
				sequenceNumber = data[nfcLength+4];
			}
			
			byte[] nfcData = new byte[nfcLength];
			Buffer.BlockCopy(data, 4, nfcData, 0, nfcLength);
			
			// Skips a packet that a reader device already holds with the same sequence and bytes,
			// so the BLE path and the HID path don't both broadcast it.
			bool hasSameReader = false;
			for (int i = 0; i < deviceList.Count; i++) {
				if (deviceList[i].DeviceType == BLEDeviceType.RalvonexReader) {
					bool sameSequence = deviceList[i].DataSequence == sequenceNumber;
					bool sameData = CompareData(deviceList[i].Data, nfcData);
					if (sameSequence && sameData) {
						hasSameReader = true;
						break;
					}
				}
			}
			// A packet with the same sequence as the last HID packet is also dropped, even when
			// its bytes differ.
			bool hasNewData = !hasSameReader && sequenceNumber != HIDSequence;
			if (hasNewData) {
				//save the sequence to avoid duplicated inputs
				HIDSequence = sequenceNumber;
				HIDData = nfcData;
				hasUsedHid = true;
				DeviceDataType dataType;
				switch (version) {
				case 2:
					dataType = DeviceDataType.NFCv2;
					break;
					
				case 1:
				default:
					dataType = DeviceDataType.NFCv1;
					break;
				}
				CommunicationHelper.BroadcastBLEData(dataType, nfcData);
			}
		}
		
		private void UpdateHID() {
			string input = Input.inputString;
			bool hasHitEnter = false;
			// Reading stops at the first Enter, and characters after it in the same frame's input
			// are not kept.
			for (int i = 0; i < input.Length; i++) {
				if (input[i] == '\r' || input[i] == '\n') {
					hasHitEnter = true;
					break;
				}
				// Past the buffer the rest of the line is skipped, and the buffer is reset below at
				// the line's Enter.
				if (keyboardInputCount >= keyboardInputBuffer.Length) {
					hasOverflow = true;
					continue;
				}
				keyboardInputBuffer[keyboardInputCount++] = input[i];
			}
			if (hasOverflow && hasHitEnter) {
				//We don't know what got sent in, so we'll skip this.
				hasOverflow = false;
				keyboardInputCount = 0;
			}
			if (!hasHitEnter || keyboardInputCount <= 0) {
				//Not completed or no data, so we'll keep waiting for complete input
				return;
			}
			string rawFullInput = new string(keyboardInputBuffer, 0, keyboardInputCount);
			
			StringBuilder sbValidChars  = new StringBuilder();
			for (int i = 0; i < rawFullInput.Length; i++) {
				int asciiValue = rawFullInput[i];
				if ((asciiValue >= 48 && asciiValue <= 57) || (asciiValue >= 65 && asciiValue <= 70) || (asciiValue >= 97 && asciiValue <= 102)) {
					//Match between; 0-9 A-F a-f
					sbValidChars.Append(rawFullInput[i]);
				}
			}
			
			byte[] fullData = ConvertToBytes(sbValidChars.ToString());
			// At least five bytes are needed, so a line with fewer than ten hex digits is dropped.
			if (fullData == null || fullData.Length <= 4) {
				Debug.Log(string.Format("Data too short: {0}", fullData == null ? 0 : fullData.Length));
				return;
			}
			// The search starts at index 1 so that a length byte always precedes the marker. For
			// example, bytes {08, FF, 01, ...} give markerIndex 1 and packetStart 0.
			int markerIndex = 1;
			while (markerIndex < fullData.Length && fullData[markerIndex] != 0xff) {
				markerIndex++;
			}
			
			//Packet format appears to follow:
			// 0xXX 0xFF [Data]
			if (markerIndex > 0 && markerIndex < fullData.Length) {
				int packetStart = markerIndex-1;
				int dataLength = fullData.Length - packetStart;
				byte[] data = new byte[dataLength];
				Buffer.BlockCopy(fullData, packetStart, data, 0, dataLength);
				AnalyzeInput(data);
			}
			keyboardInputCount = 0;
		}
	}
}
