using System;
using System.Collections.Generic;
using UnityEngine;
using System.Text;

/// <summary>
/// Persistent list of devices which will be used for automatic connections
/// </summary>
namespace RenroFen.Helpers
{
	/// <summary>
	/// This class provides functions for automatically connecting to devices which are added to
	/// a persistent list. This list can also be modified in the device manager UI.
	/// </summary>
	internal class AutoConnectList 
	{
		/// <summary>
		/// Invoked right after Connect is called on a listed device, not when the connection
		/// completes.
		/// </summary>
		public System.Action<BLEDevice> onConnectAttempt;

        // how often we try connecting to devices in our autoconnect list (in seconds)
        public float AutoConnectFrequency
        {
            get { return autoConnectFrequency; }
            // A new value takes effect only after the next attempt, when the timer is reloaded.
            set { autoConnectFrequency = value; }
        }
        List<string> autoConnectList = new List<string>();

        float autoConnectFrequency = 15f;
        /// <summary>
        /// Starts at 0, so the first Update attempts connections immediately.
        /// </summary>
        float autoConnectTimer;

        public AutoConnectList()
        {
            // retrieve our auto connect list from storage
			string savedDevices = PersistentStorage.GetStoredValue("autoConnectList");

			// if we have a saved value, then deserialize the list
			if(!string.IsNullOrEmpty(savedDevices))
			{
				// The list is saved as addresses each followed by '\n'. An empty stored list loads
				// as an empty list.
				autoConnectList = DeserializeList(savedDevices);
			}
        }

        /// <summary>
        /// Saves the whole list on every call, even when the address was already present.
        /// </summary>
        public void AddDevice(string address)
        {
            if (!autoConnectList.Contains(address))
            {
                autoConnectList.Add(address);
            }

			// save our new list to persistent storage
			string newDevices = SerializeDeviceList(autoConnectList);
			PersistentStorage.StoreValue("autoConnectList", newDevices);
        }

        public void RemoveDevice(string address)
        {
            if (autoConnectList.Contains(address))
            {
                autoConnectList.Remove(address);
            }

			// save our new list to persistent storage
			string newDevices = SerializeDeviceList(autoConnectList);
			PersistentStorage.StoreValue("autoConnectList", newDevices);
        }

        public bool HasDevice(string address)
        {
            return autoConnectList.Contains(address);
        }

        public void Update(float dt)
		{
			autoConnectTimer -= dt;

			if (autoConnectTimer <= 0.0f)
			{
				UpdateAutoConnect();

				autoConnectTimer = autoConnectFrequency;
			}
		}

        private void UpdateAutoConnect()
        {
            // loop over all discovered devices
            BLEDevice[] deviceList = BLE.GetDeviceList();
            foreach (BLEDevice device in deviceList)
            {
                // if this device is not connected and we have seen it on our auto connect list, connected to it!
                bool hasDevice = autoConnectList.Contains(device.Address);

                // Skips devices that are already connected or connecting, so a pending attempt is
                // not started twice.
                if (!device.IsConnected && !device.IsConnecting && hasDevice)
                {
					device.Connect();

					if(onConnectAttempt != null)
					{
						onConnectAttempt.Invoke(device);
					}
                }
            }
        }

        /// <summary>
        /// Utility function which serializes a list of device addresses into a single string.
        /// The separator between each device is the newline character ( \n ).
        /// </summary>
        /// <param name="list">List to serialize</param>
        /// <returns>The serialized string representation of the list</returns>
        private string SerializeDeviceList(List<string> list)
        {
            StringBuilder deviceString = new StringBuilder();

            foreach (string currentString in list)
            {
                deviceString.Append (string.Format ("{0}\n", currentString));
            }

            return deviceString.ToString();
        }

        /// <summary>
        /// Utility function which deserializes a string (produced from SerializeDeviceList) into 
        /// a list of device addresses. 
        /// </summary>
        /// <param name="data">Data retrieved from storage</param>
        /// <returns>A deserialized list of devices</returns>
        private List<string> DeserializeList(string data)
        {
            // RemoveEmptyEntries drops the empty piece after the trailing newline, so "A\nB\n"
            // gives [A, B].
            string[] deviceStringList = data.Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            List<string> result = new List<string>(deviceStringList.Length);
            
			foreach (string deviceString in deviceStringList)
            {
                result.Add(deviceString);
            }

            return result;
        }
	}
}
