/*
 * Builds and maintains the device manager screen: one BLEDeviceEntry per device address, one
 * low-battery notification object per device, the scan controls and the automatic-management
 * toggle. Awake creates a DeviceManager that raises the add, remove, update, state and scan
 * events, while its notifications object raises the low-battery events. Awake also creates an
 * AutoConnectList that records the addresses the user has switched on. Update advances both with
 * the frame's delta time, and OnDestroy releases the manager. UpdateDevice wires each row's toggle
 * and state polling through closures over the device and its row, and the automatic toggle
 * switches the scene's BLEAutoConnector and is saved to PersistentStorage.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using RenroFen.Helpers;

namespace RenroFen.Components
{
    [AddComponentMenu("RenroFen/UI/BLE Device UI")]
    class BLEDeviceUI : MonoBehaviour
    {
        [SerializeField]
        private GameObject deviceEntryPrefab;
        [SerializeField]
        private GameObject lowBatteryNotification;
        [SerializeField]
        private GameObject deviceManagerRoot;
        [SerializeField]
        private GameObject notificationRoot;
        [SerializeField]
        private Transform deviceListObject;
        [SerializeField]
        private GameObject scanningSpinner;
        [SerializeField]
        private GameObject scanButton;
        [SerializeField]
        private Toggle automaticToggle;

        /// <summary>
        /// Rows are keyed by device address, so two device objects with the same address share one
        /// row.
        /// </summary>
        private Dictionary<string, BLEDeviceEntry> deviceEntries = new Dictionary<string, BLEDeviceEntry>();
        /// <summary>
        /// Keyed by the device object itself, unlike deviceEntries; at most one notification exists
        /// per device.
        /// </summary>
        private Dictionary<BLEDevice, GameObject> notificationObjects = new Dictionary<BLEDevice, GameObject>();

        private DeviceManager deviceManager;
        private AutoConnectList autoConnectList;
        private BLEAutoConnector bleAutoConnector;

        private const string AUTO_MANAGE_KEY = "autoManage";


        void Awake()
        {
            // DeviceManagerLoader.ShowOnLoad decides whether the panel starts visible.
            if (DeviceManagerLoader.ShowOnLoad)
            {
                Show();
            }
            else
            {
                Hide();
            }

            if (FindObjectOfType<EventSystem>() == null)
            {
                Debug.LogError("No EventSystem found in scene, input might not work as expected.", this);
            }

            // Automatic management defaults to on when nothing is stored. Stored values come from
            // bool.ToString in SetAutomaticManagement, which bool.Parse reads back.
            bool isAutoManage = true;
            string state = PersistentStorage.GetStoredValue(AUTO_MANAGE_KEY);
            if (!string.IsNullOrEmpty(state))
            {
                isAutoManage = bool.Parse(state);
            }

            // Without a connector in the scene the setting is forced off, whatever was stored.
            bleAutoConnector = FindObjectOfType<BLEAutoConnector>();
            if (bleAutoConnector == null)
            {
                isAutoManage = false;
            }

            automaticToggle.isOn = isAutoManage;
            if (bleAutoConnector != null)
            {
                bleAutoConnector.enabled = isAutoManage;
                // The connector's connect attempts mark the matching row as pending, the same way
                // the auto-connect list's attempts do.
                bleAutoConnector.onConnectAttempt += BLEAutoConnector_onConnectAttempt;
            }

            deviceManager = new DeviceManager();
            deviceManager.notifications.onDisplayLowBattery += deviceNotifications_onDisplayNotification;
            deviceManager.notifications.onRemoveLowBattery += deviceNotifications_onRemoveNotification;

            autoConnectList = new AutoConnectList();

            deviceManager.onAddDevice += DeviceManager_onAddDevice;
            deviceManager.onRemoveDevice += DeviceManager_onRemoveDevice;
            deviceManager.onUpdateDevice += DeviceManager_onUpdateDevice;

            deviceManager.onUpdateDeviceState += DeviceManager_onUpdateDeviceState;

            deviceManager.onScanStart += DeviceManager_onScanStart;
            deviceManager.onScanStop += DeviceManager_onScanStop;

            autoConnectList.onConnectAttempt += AutoConnectList_onConnectAttempt;
        }

        private void DeviceManager_onAddDevice(BLEDevice device)
        {
            // Ignores a second add for an address that already has a row.
            if (!deviceEntries.ContainsKey(device.Address))
            {
                AddDevice(device);
            }
        }

        private void DeviceManager_onRemoveDevice(BLEDevice device)
        {
            if (deviceEntries.ContainsKey(device.Address))
            {
                // Destroys the row's GameObject and removes its key together, so a later add for
                // the same address builds a fresh row.
                Destroy(deviceEntries[device.Address].gameObject);
                deviceEntries.Remove(device.Address);
            }
        }

        private void DeviceManager_onUpdateDevice(BLEDevice device)
        {
            UpdateDevice(device);
        }

        private void DeviceManager_onUpdateDeviceState(BLEDevice device)
        {
            if (deviceEntries.ContainsKey(device.Address))
            {
                UpdateDeviceState(deviceEntries[device.Address], device);
            }
        }

        private void DeviceManager_onScanStart()
        {
            scanningSpinner.SetActive(true);
            scanButton.SetActive(false);
        }

        private void DeviceManager_onScanStop()
        {
            scanningSpinner.SetActive(false);
            scanButton.SetActive(true);
        }

        private void AutoConnectList_onConnectAttempt(BLEDevice device)
        {
            if (deviceEntries.ContainsKey(device.Address))
            {
                BLEDeviceEntry entry = deviceEntries[device.Address];
                // SetConnecting has to come first, because SetDeviceState shows the spinner only
                // once the pending flag is set.
                entry.SetConnecting();
                entry.SetDeviceState(device.IsConnected, deviceManager.BatteryIsLow(device));
            }
        }

        private void BLEAutoConnector_onConnectAttempt(BLEDevice device)
        {
            if (deviceEntries.ContainsKey(device.Address))
            {
                BLEDeviceEntry entry = deviceEntries[device.Address];
                entry.SetConnecting();
                entry.SetDeviceState(device.IsConnected, deviceManager.BatteryIsLow(device));
            }
        }

        private void AddDevice(BLEDevice device)
        {
            // Without a prefab nothing is recorded, so every later update or state event for that
            // address is ignored.
            if (deviceEntryPrefab != null)
            {
                GameObject obj = Instantiate(deviceEntryPrefab);
                // SetParent keeps world-space values, so the local scale is reset to one
                // afterwards.
                obj.transform.SetParent(deviceListObject);
                obj.transform.localScale = Vector3.one;

                BLEDeviceEntry entry = obj.GetComponent<BLEDeviceEntry>();
                deviceEntries.Add(device.Address, entry);

                // Fills in the new row and wires its toggle and state callbacks.
                UpdateDevice(device);
            }
        }

        void Update()
        {
            // Both helpers are advanced every frame with scaled delta time.
            deviceManager.Update(Time.deltaTime);
            autoConnectList.Update(Time.deltaTime);
        }

        void OnDestroy()
        {
            // BLE's events and the connector outlive this component.
            deviceManager.Release();
            if (bleAutoConnector != null)
            {
                bleAutoConnector.onConnectAttempt -= BLEAutoConnector_onConnectAttempt;
            }
        }

        public void StartScan()
        {
            deviceManager.StartScanning();
        }

        private void ConnectDevice(BLEDevice device)
        {
            // Skips devices that are already connected or mid-handshake. The result of Connect is
            // not used; if no connection is reported, the row's own timeout clears the spinner.
            if (!device.IsConnected && !device.IsConnecting)
            {
                device.Connect();
            }
        }

        private void UpdateDevice(BLEDevice device)
        {
            if (deviceEntries.ContainsKey(device.Address))
            {
                BLEDeviceEntry entryComponent = deviceEntries[device.Address];

                entryComponent.DeviceAddressText = device.Address;

                // The toggle mirrors membership in the auto-connect list, not the current
                // connection.
                bool enabled = autoConnectList.HasDevice(device.Address);
                // The previous delegate is dropped first, so showing the list's state neither
                // connects nor disconnects the device.
                entryComponent.onEnableToggle = null;
                entryComponent.EnableDeviceToggle(enabled);
                entryComponent.SetDeviceType(device.DeviceType);
                entryComponent.SetDeviceState(device.IsConnected, deviceManager.BatteryIsLow(device));

                // Turning a row on adds the address to the list, connects the device if it is idle
                // and shows the spinner. Turning it off removes the address and disconnects at
                // once.
                entryComponent.onEnableToggle = delegate (bool isEnabled)
                {
                    if (isEnabled)
                    {
                        Debug.Log($"Adding device {device.Address} to auto connect list.");
                        autoConnectList.AddDevice(device.Address);

                        ConnectDevice(device);

                        entryComponent.SetConnecting();
                        entryComponent.SetDeviceState(device.IsConnected, deviceManager.BatteryIsLow(device));
                    }
                    else
                    {
                        Debug.Log($"Removing device {device.Address} from auto connect list.");
                        autoConnectList.RemoveDevice(device.Address);
                        device.Disconnect();
                    }
                };

                // Replaced on every update, so polling always reads the device object most
                // recently passed in for this address.
                entryComponent.onRequestState = delegate (BLEDeviceEntry de)
                {
                    UpdateDeviceState(de, device);
                };
            }
        }

        private void UpdateDeviceState(BLEDeviceEntry entry, BLEDevice device)
        {
            entry.SetDeviceState(device.IsConnected, deviceManager.BatteryIsLow(device));
        }

        /// <summary>
        /// Searches again for a connector in case one appeared after Awake.
        /// </summary>
        public void SetAutomaticManagement(bool automatic)
        {
            if (bleAutoConnector == null)
            {
                bleAutoConnector = FindObjectOfType<BLEAutoConnector>();
            }

            if (bleAutoConnector != null)
            {
                bleAutoConnector.enabled = automatic;
            }
            else
            {
                Debug.LogWarning("No BLE Auto Connector found in scene. Automatic device management not available.");
                // Without a connector the toggle is switched back off, but the requested value is
                // still stored below.
                automaticToggle.isOn = false;
            }

            PersistentStorage.StoreValue(AUTO_MANAGE_KEY, automatic.ToString());
        }

        public void Show()
        {
            deviceManagerRoot.SetActive(true);
        }

        public void Hide()
        {
            this.deviceManagerRoot.SetActive(false);
        }

        /// <summary>
        /// Does nothing when no notification prefab is set, and creates at most one object per
        /// device.
        /// </summary>
        public void deviceNotifications_onDisplayNotification(BLEDevice device)
        {
            if (this.lowBatteryNotification == null)
            {
                return;
            }

            if (!notificationObjects.ContainsKey(device))
            {
                GameObject obj = Instantiate(this.lowBatteryNotification);
                // Passing false for worldPositionStays keeps the prefab's local layout under the
                // notification root.
                obj.transform.SetParent(this.notificationRoot.transform, false);

                notificationObjects.Add(device, obj);
            }
        }

        public void deviceNotifications_onRemoveNotification(BLEDevice device)
        {
            if (notificationObjects.ContainsKey(device))
            {
                // Destroys the object and forgets the device, so a later low-battery event can
                // show a new one.
                Destroy(notificationObjects[device]);

                notificationObjects.Remove(device);
            }
        }
    }
}
