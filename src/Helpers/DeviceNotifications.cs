using System;
using System.Collections.Generic;
using UnityEngine;

namespace RenroFen.Helpers
{
	/// <summary>
	/// This class provides events for managing device notifications during connection and disconnection.
	/// </summary>
	internal class DeviceNotifications
    {
		/// <summary>
		/// An event handler used to listen for low battery warnings from our device manager.
		/// </summary>
		public System.Action<BLEDevice> onDisplayLowBattery;


		public System.Action<BLEDevice> onRemoveLowBattery;

		/// <summary>
		/// Each device appears at most once, so the display callback fires once per warning even
		/// though DeviceManager calls Display on every update while the battery is low.
		/// </summary>
		private List<BLEDevice> lowBatteryNotifications = new List<BLEDevice>();

		public void DisplayLowBatteryNotification(BLEDevice device)
		{
			if (lowBatteryNotifications.Contains (device) == false)
			{
				lowBatteryNotifications.Add (device);
                
				// display the low battery warning!
				if (onDisplayLowBattery != null)
				{
					onDisplayLowBattery (device);
				}
			}
		}

		public void RemoveLowBatteryNotification(BLEDevice device)
		{
			if (lowBatteryNotifications.Contains (device))
			{
				// The remove callback runs only for a device whose warning is shown, before the
				// device leaves the list.
				if (onRemoveLowBattery != null)
				{
					onRemoveLowBattery (device);
				}
				lowBatteryNotifications.Remove (device);
			}
		}
	}
}
