/*
 * Provides the static entry point to the Bluetooth layer. Its static constructor picks a platform
 * implementation by reflection, hosts it as a component on a hidden GameObject, then loads the
 * device manager, and its public properties and methods forward to that component. Platform code
 * reports device changes through RenroFenBase and BLEDevice, which call the internal On...Invoke
 * methods here to raise the global events. Touching any member first runs the static constructor,
 * so impl exists before any forwarding call.
 */
using System;
using UnityEngine;
using GaldeVio;

namespace RenroFen {
	#region BLEInit
	
	[CommunicationInitializer]
	public static class BLE {
		#region impl
		/// <summary>
		/// Host object for impl, created once in the static constructor and flagged so Unity
		/// neither shows it in the hierarchy nor saves it with a scene.
		/// </summary>
		private static GameObject implGO;
		
		/// <summary>
		/// Active platform component that every forwarding member reads; the static constructor
		/// fills it before any of them can run.
		/// </summary>
		private static RenroFenBase impl;
		
		#endregion
		#region Events
		
		/// <summary>
		/// RenroFenBase raises this only for devices that have a non-empty address, either when
		/// they are first created or when their first address arrives.
		/// </summary>
		public static event BLEDeviceCallback DeviceDetected {
			add { deviceDetectedInvoker += value; }
			remove { deviceDetectedInvoker -= value; }
		}
		private static BLEDeviceCallback deviceDetectedInvoker;
		
		public static event BLEDeviceCallback DeviceRemoved {
			add { deviceRemovedInvoker += value; }
			remove { deviceRemovedInvoker -= value; }
		}
		private static BLEDeviceCallback deviceRemovedInvoker;
		
		public static event BLEDeviceCallback DeviceConnected {
			add { deviceConnectedInvoker += value; }
			remove { deviceConnectedInvoker -= value; }
		}
		private static BLEDeviceCallback deviceConnectedInvoker ;
		internal static void OnDeviceConnectedInvoke(BLEDevice device) {
			try {
				// The delegate is copied to a local so that a handler removed on another thread
				// between the check and the call cannot leave a null. A throwing handler is logged
				// and, since this is one multicast call, the handlers after it in the list are
				// skipped.
				BLEDeviceCallback c = deviceConnectedInvoker;
				if (c != null) {
					c(device);
				}
			} catch (Exception exc) {
				Debug.LogException(exc);
			}
		}
		
		public static event BLEDeviceCallback DeviceDisconnected {
			add { deviceDisconnectedInvoker += value; }
			remove { deviceDisconnectedInvoker -= value; }
		}
		private static BLEDeviceCallback deviceDisconnectedInvoker;
		internal static void OnDeviceDisconnectedInvoke(BLEDevice device) {
			try {
				BLEDeviceCallback c = deviceDisconnectedInvoker;
				if (c != null) {
					c(device);
				}
			} catch (Exception exc) {
				Debug.LogException(exc);
			}
		}
		
		public static event BLEDeviceCallback DeviceFailedToConnect {
			add { deviceFailedToConnectInvoker += value; }
			remove { deviceFailedToConnectInvoker -= value; }
		}
		private static BLEDeviceCallback deviceFailedToConnectInvoker;
		internal static void OnDeviceFailedToConnectInvoke(BLEDevice device) {
			try {
				BLEDeviceCallback c = deviceFailedToConnectInvoker;
				if (c != null) {
					c(device);
				}
			} catch (Exception exc) {
				Debug.LogException(exc);
			}
		}
		
		/// <summary>
		/// Raised for every packet a device accepts, after that device's own DataReceived handlers.
		/// </summary>
		public static event BLEDataReceivedCallback DeviceDataReceived {
			add { deviceDataReceivedInvoker += value; }
			remove { deviceDataReceivedInvoker -= value; }
		}
		private static BLEDataReceivedCallback deviceDataReceivedInvoker;
		#endregion
		#region public methods
		
		public static bool IsBluetoothSupported {
			get { return impl.IsBluetoothSupported(); }
		}
		
		public static bool IsBluetoothEnabled {
			get { return impl.IsBluetoothEnabled(); }
		}
		
		/// <summary>
		/// With no callback and a request already pending, this call does nothing more.
		/// </summary>
		public static void RequestEnableBluetooth() {
			impl.RequestEnableBluetooth(null);
		}
		
		/// <summary>
		/// Callbacks passed while a request is pending are queued, and all of them receive that one
		/// answer.
		/// </summary>
		public static void RequestEnableBluetooth(BluetoothResponseCallback callback) {
			impl.RequestEnableBluetooth(callback);
		}
		
		/// <summary>
		/// The setter only asks the platform to change mode. The getter returns what the platform
		/// last reported through OnMultiModeStatus, so right after a set it can still show the old
		/// value.
		/// </summary>
		public static bool MultiMode {
			get { return impl.MultiMode; }
			set { impl.SetMultiMode(value); }
		}
		
		public static bool HIDInput {
			get { return impl.HIDInput; }
			set { impl.HIDInput = value; }
		}
		
		public static bool HasUsedHID {
			get { return impl.HasUsedHID; }
		}
		
		public static int DeviceCount {
			get { return impl.DeviceCount; }
		}
		
		public static BLEDevice[] GetDeviceList() {
			return impl.GetDeviceList();
		}
		#endregion
		#region Init
		/// <summary>
		/// AddComponent runs the component's Awake, so Initialize has already run before the device
		/// manager is loaded.
		/// </summary>
		static BLE() {
			
			CreateImplementation();
			
			RenroFen.Helpers.DeviceManagerLoader.LoadDeviceManager(false);
		}
		
		private static void CreateImplementation() {
			Type implType = FindImplementationType();
			
			if (implType == null) {
				RuntimePlatform platform = Application.platform;
				Debug.LogWarning("Unable to find RenroFen implementation for current platform: "+platform);
				
				// Falls back to EmptyBlueImpl so that a component is still created when no
				// platform type matches.
				implType = typeof(EmptyBlueImpl);
			}
			
			implGO = new GameObject("_BLEInterface");
			implGO.hideFlags = HideFlags.HideAndDontSave;
			impl = implGO.AddComponent(implType) as RenroFenBase;
		}
		
		/// <summary>
		/// Returns the first concrete, non-generic subclass of RenroFenBase whose single
		/// RenroFenPlatformImplAttribute lists the current platform. If several match, assembly and
		/// type order decide the winner.
		/// </summary>
		private static Type FindImplementationType() {
			try {
				Type baseType = typeof(RenroFenBase);
				
				RuntimePlatform platform = Application.platform;
				
				foreach (System.Reflection.Assembly a in AppDomain.CurrentDomain.GetAssemblies()) {
					if (a.FullName.Contains("Editor") || a.FullName.StartsWith("SyntaxTree.VisualStudio.Unity")) {
						//Occurs when we make changes in the editor. To safely continue on we must make sure to skip the editor assemblies.
						continue;
					}
					try {
						foreach (Type t in GetAssemblyTypes(a)) {
							// Only concrete, closed subclasses can be added as components, so all
							// other types are skipped.
							if (t.IsAbstract || t.IsGenericType || !t.IsSubclassOf(baseType)) {
								continue;
							}
							
							object[] attrs = t.GetCustomAttributes(typeof(RenroFenPlatformImplAttribute), false);
							// Inherit is false here, so a subclass must carry its own attribute,
							// and a type with no attribute is skipped.
							if (attrs == null || attrs.Length != 1) {
								continue;
							}
							RenroFenPlatformImplAttribute implAttr = attrs[0] as RenroFenPlatformImplAttribute;
							if (implAttr.SupportsPlatform(platform)) {
								return t;
							}
						}
					} catch (Exception exc) {
						Debug.LogException(exc);
						continue;
					}
				}
			} catch(Exception exc) {
				Debug.LogException(exc);
			}
			return null;
		}
		
		private static Type[] GetAssemblyTypes(System.Reflection.Assembly assembly) {
			try {
				return assembly.GetTypes();
			} catch (System.Reflection.ReflectionTypeLoadException exc) {
				//For some reason there's some assemblies that fails to provide public types that belong in it's assembly.
				//So we'll have to remove these types to avoid exceptions. There seems to be no perfect fix.
				Type[] types = exc.Types;
				// Keeps the types that did load and belong to this assembly. Each check is guarded
				// because touching a partly loaded type can itself throw.
				var list = new System.Collections.Generic.List<Type>();
				for (int i = 0; i < types.Length; i++) {
					try {
						if (types[i] != null && types[i].Assembly == assembly) {
							list.Add(types[i]);
						}
					} catch {}
				}
				return list.ToArray();
			}
		}
		#endregion
		
		/// <summary>
		/// BLEDevice.Connect calls this, and the platform's bool decides whether the device marks
		/// itself as connecting.
		/// </summary>
		internal static bool ConnectDevice(BLEDevice device) {
			return impl.ConnectDevice(device);
		}
		
		internal static void DisconnectDevice(BLEDevice device) {
			impl.DisconnectDevice(device);
		}
		
		internal static void OnDeviceDetectedInvoke(BLEDevice device) {
			try {
				BLEDeviceCallback c = deviceDetectedInvoker;
				if (c != null) {
					c(device);
				}
			} catch (Exception exc) {
				Debug.LogException(exc);
			}
		}
		
		internal static void OnDeviceRemovedInvoke(BLEDevice device) {
			try {
				BLEDeviceCallback c = deviceRemovedInvoker;
				if (c != null) {
					c(device);
				}
			} catch (Exception exc) {
				Debug.LogException(exc);
			}
		}

		internal static void OnDeviceDataReceivedInvoke(BLEDevice device, DeviceDataType dataType, int sequence, byte[] data) {
			try {
				BLEDataReceivedCallback c = deviceDataReceivedInvoker;
				if (c != null) {
					c(device, dataType, sequence, data);
				}
			} catch (Exception exc) {
				Debug.LogException(exc);
			}
		}
	}
	
	#endregion
}
