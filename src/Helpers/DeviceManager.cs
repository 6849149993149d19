using UnityEngine;
using System.Collections.Generic;
using RenroFen.Components;
using UnityEngine.SceneManagement;

namespace RenroFen.Helpers
{
	/// <summary>
	/// Tracks devices by address, runs timed polling scans, and shows or hides low-battery
	/// warnings. Subscribes to the static BLE events in its constructor, and unsubscribes in Release.
	/// </summary>
	internal class DeviceManager
	{
        /// <summary>
        /// The two thresholds give hysteresis. A connected device below 25 gets a warning, which is
        /// hidden only above 35 or on disconnect. E.g. 24 shows it, 30 keeps the current state, 36
        /// hides it.
        /// </summary>
        const float lowBatteryThreshold = 25.0f;
        const float highBatteryThreshold = 35.0f;

        public System.Action<BLEDevice> onUpdateDevice;
        public System.Action<BLEDevice> onUpdateDeviceState;

        public System.Action onScanStart;
        public System.Action onScanStop;

        public System.Action<BLEDevice> onAddDevice;
        public System.Action<BLEDevice> onRemoveDevice;

        public float ScanLength
		{
			get; set;
		}

		/// <summary>
		/// Not set in the constructor, so it starts at 0 and every Update polls while scanning.
		/// </summary>
		public float ScanInterval
		{
			get; set;
		}

		public bool AutoAddDevices
		{
			get; set;
		}

		bool scanning;
        float scanTimer;
        float scanIntervalTimer;
        
        public DeviceNotifications notifications;

		Dictionary<string, BLEDevice> knownDevices = new Dictionary<string, BLEDevice>();

		public DeviceManager()
		{
			// initialize our notifications
            notifications = new DeviceNotifications ();

            AutoAddDevices = false;

			ScanLength = 10.0f;

			// add event handlers to RenroFen for new devices
			BLE.DeviceDetected += BLE_DeviceDetected;
            BLE.DeviceRemoved += BLE_DeviceRemoved;
            BLE.DeviceConnected += BLE_DeviceConnected;
            BLE.DeviceDisconnected += BLE_DeviceDisconnected;
            BLE.DeviceFailedToConnect += BLE_DeviceFailedToConnect;
		}

        public void Release()
        {
            BLE.DeviceDetected -= BLE_DeviceDetected;
            BLE.DeviceRemoved -= BLE_DeviceRemoved;
            BLE.DeviceConnected -= BLE_DeviceConnected;
            BLE.DeviceDisconnected -= BLE_DeviceDisconnected;
            BLE.DeviceFailedToConnect -= BLE_DeviceFailedToConnect;
        }

        /// <summary>
        /// Each handler catches and logs, so an exception from a listener stays inside the handler.
        /// </summary>
        void BLE_DeviceRemoved(BLEDevice device)
        {
            try
            {
                if (knownDevices.ContainsKey(device.Address))
                {
                    // if we're removing a known device, make sure we hide its battery warning (if present)
                    HideBatteryWarning (device);
                    knownDevices.Remove(device.Address);

                    if (onRemoveDevice != null)
                    {
                        onRemoveDevice.Invoke(device);
                    }
                }
            }
            catch (System.Exception exc)
            {
                Debug.LogException(exc);
            }
        }

        void BLE_DeviceDetected(BLEDevice device)
        {
            try
            {
                // Detected devices are tracked only when AutoAddDevices is set. Connected devices
                // are always tracked.
                if (AutoAddDevices)
                {
                    UpdateKnownDevice (device);
                }
            }
            catch (System.Exception exc)
            {
                Debug.LogException(exc);
            }
        }

		void BLE_DeviceConnected (BLEDevice device)
		{
            try
            {
                UpdateKnownDevice (device);
            }
            catch (System.Exception exc)
            {
                Debug.LogException(exc);
            }
		}

        void BLE_DeviceDisconnected(BLEDevice device)
        {
            try
            {
                // Disconnect and failed-connect notices only go out for tracked devices.
                if (knownDevices.ContainsKey(device.Address))
                {
                    if (onUpdateDeviceState != null)
                    {
                        onUpdateDeviceState.Invoke(device);
                    }
                }
            }
            catch (System.Exception exc)
            {
                Debug.LogException(exc);
            }
        }

        void BLE_DeviceFailedToConnect(BLEDevice device)
        {
            try
            {
                if (knownDevices.ContainsKey(device.Address))
                {
                    if (onUpdateDeviceState != null)
                    {
                        onUpdateDeviceState.Invoke(device);
                    }
                }
            }
            catch (System.Exception exc)
            {
                Debug.LogException(exc);
            }
        }

		public void Update(float dt)
		{
			// A scan here polls BLE.GetDeviceList every ScanInterval seconds and tracks what it
			// finds, for ScanLength seconds.
			if (scanning)
			{
                scanIntervalTimer -= dt;

                // if we're scanning and the scan interval has expired, poll for new known devices
                if (scanIntervalTimer <= 0.0f)
                {
                    BLEDevice[] deviceList = BLE.GetDeviceList();

                    foreach (BLEDevice device in deviceList)
                    {
                        UpdateKnownDevice(device);
                    }

                    // reset our scan interval timer
                    scanIntervalTimer = ScanInterval;
                }

				scanTimer += dt;
				// if we're out of time, then stop scanning!
				if (scanTimer >= ScanLength)
				{
					scanning = false;

					if (onScanStop != null)
					{
						onScanStop.Invoke();
					}
				}
			}

            // check battery levels of all known devices
            foreach (BLEDevice device in knownDevices.Values)
            {
                if (device.IsConnected && BatteryIsLow(device))
                {
                    DisplayBatteryWarning(device);
                }
                else if (!device.IsConnected || device.Battery > highBatteryThreshold)
                {
                    // we only reset our warning here if we're disconnected OR we're above
                    // the higher threshold. This allows us to avoid spinning back and forth
                    // around the low threshold
                    HideBatteryWarning(device);
                }
            }
        }

        void DisplayBatteryWarning(BLEDevice device)
        {
            // let our device notifications know this device
            notifications.DisplayLowBatteryNotification(device);
        }

        void HideBatteryWarning(BLEDevice device)
        {
            // remove notification handler if it's being displayed.
            // does nothing if device is not found
            notifications.RemoveLowBatteryNotification(device);
        }

        public bool BatteryIsLow(BLEDevice device)
        {
            // A reading of 0 or less never counts as low.
            return (device.Battery > 0 && device.Battery < lowBatteryThreshold);
        }

		public void StartScanning()
		{
			// Calls made during a scan are ignored and do not extend it.
			if (!scanning)
			{
				// Only scanTimer is reset here. scanIntervalTimer keeps the value left by the
				// previous scan.
				scanTimer = 0.0f;
				scanning = true;

				if (onScanStart != null)
				{
					onScanStart.Invoke();
				}
			}
		}

        /// <summary>
        /// A new address is added and raises onAddDevice. The same address with a different object
        /// is replaced and raises onUpdateDevice. The same object does nothing.
        /// </summary>
        private void UpdateKnownDevice(BLEDevice device)
        {
            if (!knownDevices.ContainsKey (device.Address))
            {
                knownDevices.Add (device.Address, device);
                
                if (onAddDevice != null)
                {
                    onAddDevice.Invoke(device);
                }
            }
            else if (knownDevices[device.Address] != device)
            {
                knownDevices [device.Address] = device;
                
                if (onUpdateDevice != null)
                {
                    onUpdateDevice.Invoke(device);
                }
            }
        }
	}

    /// <summary>
    /// Loads the device manager scene additively and shows or hides its BLEDeviceUI, which is
    /// cached after the first lookup.
    /// </summary>
    public static class DeviceManagerLoader
    {
        private static string DeviceManagerScene = "RenroFen.DeviceUI";
        private static string DeviceManagerLocalizedScene = "RenroFen.DeviceUI.Localized";

        private static RenroFen.Components.BLEDeviceUI deviceUI = null;
        private static AsyncOperation loadLevelOperation = null;
        public static bool ShowOnLoad = false;

        /// <summary>
        /// Returns null when the assembly's types can't be loaded, so one bad assembly doesn't stop
        /// the search.
        /// </summary>
        private static System.Type[] GetAssemblyTypes(System.Reflection.Assembly assembly)
        {
            System.Type[] types = null;

            try
            {
                types = assembly.GetTypes();
            }
            catch (System.Exception)
            {
                // swallow ex
            }

            return types;
        }

        /// <summary>
        /// True when any loaded class carries OptionalPackage("RenroFen.Localized").
        /// </summary>
        private static bool HasLocalization()
        {
            System.Reflection.Assembly[] assemblies = System.AppDomain.CurrentDomain.GetAssemblies();
            foreach(System.Reflection.Assembly ass in assemblies)
            {
                System.Type[] types = GetAssemblyTypes(ass);

                if (types != null)
                {
                    foreach (System.Type type in types)
                    {
                        object[] attrs = type.GetCustomAttributes(typeof(OptionalPackageAttribute), true);
                        foreach(OptionalPackageAttribute attr in attrs)
                        {
                            if (attr != null && attr.PackageName == "RenroFen.Localized")
                            {
                                return true;
                            }
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
		/// Loads the device manager scene. Once presented, it cannot be hidden, only closed. If you only wish to
		/// load and not have it display on load, use LoadDeviceManager
		/// </summary>
		/// <param name="showDeviceUI">If set to <c>true</c> show the device manager UI on load.</param>
		public static void LoadDeviceManager(bool showDeviceUI)
        {
            ShowOnLoad = showDeviceUI;

            if (deviceUI == null)
            {
                deviceUI = GameObject.FindObjectOfType<RenroFen.Components.BLEDeviceUI>();
            }

            // if we don't have the device manager loaded, load it
            if (deviceUI == null)
            {
                // if our load level operation is currently running, ignore this call
                if (loadLevelOperation != null && !loadLevelOperation.isDone)
                {
                    Debug.Log("DeviceManager scene is being loaded.");
                    return;
                }

                // determine whether a localized scene can be loaded
                if (Application.CanStreamedLevelBeLoaded(DeviceManagerLocalizedScene))
                {
                    // load our localized device manager scene which is added to
                    // the scenes in build file
                    Debug.LogFormat("Loading device manager scene: {0}", DeviceManagerLocalizedScene);
                    loadLevelOperation = SceneManager.LoadSceneAsync(DeviceManagerLocalizedScene, LoadSceneMode.Additive);
                    if (loadLevelOperation != null)
                    {
                        loadLevelOperation.allowSceneActivation = true;
                    }
                }
                else if (Application.CanStreamedLevelBeLoaded(DeviceManagerScene))
                {
                    // load our default device manager scene which is added to
                    // the scenes in build file
                    Debug.LogFormat("Loading device manager scene: {0}", DeviceManagerScene);
                    loadLevelOperation = SceneManager.LoadSceneAsync(DeviceManagerScene, LoadSceneMode.Additive);
                    if (loadLevelOperation != null)
                    {
                        loadLevelOperation.allowSceneActivation = true;
                    }
                }
                else
                {
                    Debug.LogWarning("No device manager scene added to build settings. Please see RenroFen.readme for more information.");
                }
            }
        }

        /// <summary>
        /// When the scene still has to load, deviceUI is null here and Show isn't called. Only
        /// ShowOnLoad records the request.
        /// </summary>
        public static void OpenDeviceManager()
        {
            LoadDeviceManager(true);

            if (deviceUI != null)
            {
                deviceUI.Show();
            }
        }

        /// <summary>
        /// Hides the UI without unloading its scene. Does nothing if no BLEDeviceUI exists.
        /// </summary>
        public static void CloseDeviceManager()
        {
            if (deviceUI == null)
            {
                deviceUI = GameObject.FindObjectOfType<RenroFen.Components.BLEDeviceUI>();
            }

            if(deviceUI != null)
            {
                deviceUI.Hide();
            }
        }
    }
}
