/*
 * Keeps BLE connections up automatically: it tracks every device the BLE class reports and, about
 * once every evaluateTimeFrequency seconds, opens connections to eligible devices until
 * maxConnectionCount is reached. Devices enter discoveredDevices through BLE_DeviceDetected, which
 * OnEnable also replays from BLE.GetDeviceList. They leave through BLE_DeviceRemoved or OnDisable,
 * and every access to that list happens under a lock on the list itself. Eligible devices are
 * filtered by type, distance and a per-device retry stamp, sorted by devicePriority, then
 * connected in that order. A failed attempt, whether refused at once or reported later through
 * FailedToConnect, pushes that device's retry time forward by failedConnectTimeout.
 */
using System.Collections.Generic;

using UnityEngine;

namespace RenroFen.Components
{
    [AddComponentMenu("RenroFen/BLE Auto Connector")]
    public class BLEAutoConnector : MonoBehaviour
    {
        /// <summary>
        /// Ordering that CompareDevices applies to eligible devices. None leaves them unranked,
        /// TopFirst ranks by position in deviceTypes and then by distance, and Distance ranks
        /// nearest first.
        /// </summary>
        public enum DevicePriority
        {
            None = 0,
            TopFirst = 1,
            Distance = 2
        }

        /// <summary>
        /// Pairs a BLEDevice with the unscaledTime before which this connector will not try it
        /// again; the other members forward to the wrapped device.
        /// </summary>
        private class Device
        {
            private readonly BLEDevice device;

            /// <summary>
            /// An absolute Time.unscaledTime stamp, not a duration; it starts at 0, so a freshly
            /// wrapped device is eligible at once.
            /// </summary>
            private float timeout;


            public BLEDevice InternalDevice { get { return device; } }

            public string Address { get { return device.Address; } }

            public BLEDeviceType DeviceType { get { return device.DeviceType; } }

            public float Distance { get { return device.Distance; } }

            public bool IsConnected { get { return device.IsConnected; } }

            public bool IsConnecting { get { return device.IsConnecting; } }

            public float Timeout { get { return timeout; } }


            public Device(BLEDevice device)
            {
                this.device = device;
            }

            public bool Connect()
            {
                return device.Connect();
            }

            /// <summary>
            /// Replaces the retry stamp rather than adding to it: a failure at unscaledTime 12 with
            /// 5 seconds makes the device eligible again from 17, whatever stamp it held before.
            /// </summary>
            public void AddTimeout(float time)
            {
                timeout = Time.unscaledTime + time;
            }
        }

        [Tooltip("Whenever there is an auto-connector already existing, this one replaces it.")]
        [SerializeField]
        private bool replaceOldAutoConnector = true;

        [Tooltip("If this object will survive scene loads.")]
        [SerializeField]
        private bool dontDestroyOnLoad = false;

        [Tooltip("If bluetooth is not enabled, ask the user to enable it.")]
        [SerializeField]
        private bool askToEnableBLE = false;

        [Tooltip("If muli-mode is used. Be aware that this only works with Ralvonex Nfc Reader currently.")]
        [SerializeField]
        private bool useMultiMode = false;

        /// <summary>
        /// Compared against devices that are connected or still connecting, so pending attempts use
        /// up slots too.
        /// </summary>
        [Tooltip("The maximum count of allowed connections. Have in mind that some devices and platforms might have strict limitations of this.")]
        [SerializeField]
        private int maxConnectionCount = 1;

        [Tooltip("The list of device types to automatically connect to.")]
        [SerializeField]
        private BLEDeviceType[] deviceTypes;

        [Tooltip("The priority used when selecting devices to connect to.")]
        [SerializeField]
        private DevicePriority devicePriority = DevicePriority.Distance;

        [Tooltip("The maximum distance for auto-connection.")]
        [SerializeField]
        private float maximumDistance = 20f;

        [Tooltip("The amount of seconds to timeout a device we failed to connect to before we try again.")]
        [SerializeField]
        private float failedConnectTimeout = 5f;

        [Tooltip("Prints messages in the log.")]
        [SerializeField]
        private bool printInLog = true;

        [Tooltip("How often auto connector should update the connections (seconds).")]
        [SerializeField]
        private float evaluateTimeFrequency = 1f;

        /// <summary>
        /// Every device BLE has reported while this component was enabled, wrapped once per
        /// detection.
        /// </summary>
        private List<Device> discoveredDevices = new List<Device>();
        /// <summary>
        /// A scratch list reused by EvaluateDevices on each pass; only that method touches it.
        /// </summary>
        private List<Device> matchedDevices = new List<Device>();

        private bool isPaused;

        private float lastEvaluateTime;

        private bool isBLESupported;


        /// <summary>
        /// The single live connector; Awake decides whether a newly woken one takes over or
        /// destroys itself.
        /// </summary>
        private static BLEAutoConnector instance;

        /// <summary>
        /// Raised only when a connect call returned true, and passes the underlying device;
        /// BLEDeviceUI uses it to mark the row as pending.
        /// </summary>
        public System.Action<BLEDevice> onConnectAttempt;


        protected void Awake()
        {
            // Destroy(instance) removes only the old component, not its GameObject, and takes
            // effect later in the frame; this one then becomes the instance.
            if (instance != null)
            {
                if (replaceOldAutoConnector)
                {
                    Destroy(instance);
                    PrintLog("Replacing old auto-connector.");
                }
                else
                {
                    // Returning here skips the BLE setup below, so the duplicate never sets
                    // MultiMode or asks to enable bluetooth.
                    Destroy(this);
                    return;
                }
            }

            instance = this;

            // Cached once here; OnEnable and OnDisable read it to decide whether to touch BLE's
            // events at all.
            isBLESupported = BLE.IsBluetoothSupported;
            PrintLog($"BLE supported: {isBLESupported}");

            // MultiMode is set here only when bluetooth is already enabled. Otherwise
            // BLE_EnableResponse sets it if the user approves, and this component never sets it
            // when askToEnableBLE is false.
            if (BLE.IsBluetoothEnabled)
            {
                if (useMultiMode)
                {
                    PrintLog("Enabling BLE multi-mode.");
                }
                BLE.MultiMode = useMultiMode;
            }
            else if (askToEnableBLE)
            {
                PrintLog("Bluetooth was not enabled, asking user to enable it.");
                BLE.RequestEnableBluetooth(BLE_EnableResponse);
            }

            if (dontDestroyOnLoad)
            {
                DontDestroyOnLoad(this);
            }
        }

        protected void OnDestroy()
        {
            // Clears the static field only if it still points here, so destroying a replaced
            // connector does not unset its successor.
            if (instance == this)
            {
                instance = null;
            }
        }

        protected void OnEnable()
        {
            if (isBLESupported)
            {
                BLE.DeviceDetected += BLE_DeviceDetected;
                BLE.DeviceRemoved += BLE_DeviceRemoved;

                // Devices BLE already knew about before this subscription are passed through the
                // detection handler, so they get wrapped and subscribed like new ones.
                var devices = BLE.GetDeviceList();
                for (int n = 0; n < devices.Length; n++)
                {
                    BLE_DeviceDetected(devices[n]);
                }
            }
        }

        protected void OnDisable()
        {
            if (isBLESupported)
            {
                BLE.DeviceDetected -= BLE_DeviceDetected;
                BLE.DeviceRemoved -= BLE_DeviceRemoved;
            }

            lock (discoveredDevices)
            {
                // OnEnable subscribes each device again, so its handlers are dropped with it.
                foreach (Device d in discoveredDevices)
                {
                    d.InternalDevice.Connected -= device_Connected;
                    d.InternalDevice.Disconnected -= device_Disconnected;
                    d.InternalDevice.FailedToConnect -= device_FailedToConnect;
                }
                discoveredDevices.Clear();
            }
        }

        protected void OnApplicationFocus(bool focusState)
        {
            // Losing focus pauses evaluation; no connections are started until focus comes back.
            isPaused = !focusState;
        }

        protected void Update()
        {
            if (isPaused)
            {
                return;
            }

            // lastEvaluateTime starts at 0, so the first pass runs once unscaledTime reaches
            // evaluateTimeFrequency. With the default of 1 second, later passes run about once a
            // second, on the first frame past each mark.
            if (Time.unscaledTime - lastEvaluateTime >= evaluateTimeFrequency)
            {
                EvaluateDevices();
            }
        }

        private void BLE_DeviceDetected(BLEDevice device)
        {
            PrintLog($"Discovered device: {device.Address} ({device.DeviceType})");
            device.Connected += device_Connected;
            device.Disconnected += device_Disconnected;
            device.FailedToConnect += device_FailedToConnect;

            lock (discoveredDevices)
            {
                discoveredDevices.Add(new Device(device));
            }

            // A device that is already connected when detected is logged as connected at once,
            // through the same handler.
            if (device.IsConnected)
            {
                device_Connected(device);
            }
        }

        private void BLE_DeviceRemoved(BLEDevice device)
        {
            PrintLog($"Lost device: {device.Address}");
            device.Connected -= device_Connected;
            device.Disconnected -= device_Disconnected;
            device.FailedToConnect -= device_FailedToConnect;

            // FindDevice matches by reference and returns the first wrapper found. A device that
            // is not in the list only has its handlers removed.
            Device d = FindDevice(device);
            if (d != null)
            {
                lock (discoveredDevices)
                {
                    discoveredDevices.Remove(d);
                }
            }
        }

        /// <summary>
        /// Callback for the enable request made in Awake. It applies MultiMode only on approval,
        /// matching what Awake does when bluetooth is already on.
        /// </summary>
        private void BLE_EnableResponse(bool approved)
        {
            if (approved)
            {
                PrintLog("User approved request to enable bluetooth.");
                if (useMultiMode)
                {
                    PrintLog("Enabling BLE multi-mode.");
                }
                BLE.MultiMode = useMultiMode;
            }
            else
            {
                PrintLog("User denied request to enable bluetooth.");
            }
        }

        private void device_Connected(BLEDevice device)
        {
            PrintLog($"Connected to device: {device.Address}");
        }

        private void device_Disconnected(BLEDevice device)
        {
            PrintLog($"Disconnected from device: {device.Address}");
        }

        private void device_FailedToConnect(BLEDevice device)
        {
            PrintLog($"Failed to connect to device: {device.Address}");

            // Stamps the wrapper so EvaluateDevices skips this device for failedConnectTimeout
            // seconds; a device no longer in the list is only logged.
            Device dev = FindDevice(device);
            if (dev != null)
            {
                dev.AddTimeout(failedConnectTimeout);
            }
        }

        private void EvaluateDevices()
        {
            // Guards direct callers as well as Update.
            if (isPaused)
            {
                return;
            }

            // Stamped before the early returns below, so multi-mode or a full connection count
            // still waits a whole period before the next check.
            lastEvaluateTime = Time.unscaledTime;

            // Connecting devices count as used slots, so a slow handshake does not cause extra
            // attempts past maxConnectionCount.
            int currentConnectionCount = 0;
            lock (discoveredDevices)
            {
                for (int n = 0; n < discoveredDevices.Count; n++)
                {
                    if (discoveredDevices[n].IsConnected ||
                        discoveredDevices[n].IsConnecting)
                    {
                        currentConnectionCount++;
                    }
                }
            }

            // In multi-mode no connection is started from here; the count above is computed and
            // then discarded.
            if (useMultiMode)
            {
                return;
            }

            if (currentConnectionCount >= maxConnectionCount)
            {
                return;
            }

            matchedDevices.Clear();
            // One timestamp serves the whole pass, so every retry stamp is checked against the
            // same moment.
            float time = Time.unscaledTime;

            lock (discoveredDevices)
            {
                for (int n = 0; n < discoveredDevices.Count; n++)
                {
                    Device device = discoveredDevices[n];

                    // A device qualifies only if it is idle, of a listed type, within
                    // maximumDistance and past its retry stamp. For example, with maximumDistance
                    // 20 a reader at 25 is skipped even if no other device qualifies.
                    if (!device.IsConnecting &&
                        !device.IsConnected &&
                        ContainsDevice(device.DeviceType) &&
                        device.Distance <= maximumDistance &&
                        device.Timeout <= time)
                    {
                        matchedDevices.Add(device);
                    }
                }
            }

            if (matchedDevices.Count > 0)
            {
                matchedDevices.Sort((x, y) => CompareDevices(x, y));

                // Stops as soon as slots run out. With maxConnectionCount 2, one device connected
                // and three matched, the loop walks the sorted list until one connect call
                // succeeds. A refused call uses no slot, so the next candidate is tried in the
                // same pass.
                for (int n = 0; n < matchedDevices.Count && currentConnectionCount < maxConnectionCount; n++)
                {
                    if (ConnectDevice(matchedDevices[n]))
                    {
                        onConnectAttempt?.Invoke(matchedDevices[n].InternalDevice);

                        currentConnectionCount++;
                    }
                }
            }
        }

        private bool ConnectDevice(Device device)
        {
            PrintLog($"Attempting to connect to device: {device.Address}");

            // A false return counts as an immediate failure and gets the same retry delay as a
            // later FailedToConnect event.
            bool state = device.Connect();
            if (!state)
            {
                device.AddTimeout(failedConnectTimeout);
            }
            return state;
        }

        /// <summary>
        /// A linear search over the inspector list; an empty deviceTypes matches no device, so
        /// nothing is auto-connected.
        /// </summary>
        private bool ContainsDevice(BLEDeviceType deviceType)
        {
            for (int n = 0; n < deviceTypes.Length; n++)
            {
                if (deviceTypes[n] == deviceType)
                {
                    return true;
                }
            }
            return false;
        }

        private Device FindDevice(BLEDevice device)
        {
            lock (discoveredDevices)
            {
                for (int n = 0; n < discoveredDevices.Count; n++)
                {
                    if (discoveredDevices[n].InternalDevice == device)
                    {
                        return discoveredDevices[n];
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// The type's position in deviceTypes, used as its rank for TopFirst. An unlisted type
        /// returns the array length, so it ranks after every listed type.
        /// </summary>
        private int DeviceTypeIndex(BLEDeviceType deviceType)
        {
            for (int n = 0; n < deviceTypes.Length; n++)
            {
                if (deviceTypes[n] == deviceType)
                {
                    return n;
                }
            }

            return deviceTypes.Length;
        }

        /// <summary>
        /// Example with TopFirst and deviceTypes [RalvonexPen, RalvonexReader]: a pen at distance 8
        /// (rank 0) sorts before a reader at distance 2 (rank 1), and two pens are ordered nearest
        /// first. With None every pair compares equal, so the order is left to the sort.
        /// </summary>
        private int CompareDevices(Device x, Device y)
        {
            if (devicePriority == DevicePriority.TopFirst)
            {
                int a = DeviceTypeIndex(x.DeviceType);
                int b = DeviceTypeIndex(y.DeviceType);

                int cp = a.CompareTo(b);
                if (cp != 0)
                {
                    return cp;
                }

                return x.Distance.CompareTo(y.Distance);
            }
            else if (devicePriority == DevicePriority.Distance)
            {
                return x.Distance.CompareTo(y.Distance);
            }

            return 0;
        }

        /// <summary>
        /// Passes this component as the log context, so selecting the message in the Unity editor
        /// highlights it.
        /// </summary>
        private void PrintLog(string message)
        {
            if (printInLog)
            {
                Debug.Log(message, this);
            }
        }
    }
}
