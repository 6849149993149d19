/*
 * Exercises device management on simulated radio peripherals. The BLEDeviceUI lists connected
 * devices, and its toggles connect and disconnect them. The loader opens the device manager's
 * scene, closes it and reloads it. DeviceManager tracks devices and scans while its Update calls
 * are fed time by hand, and AutoConnectList keeps stored addresses and retries them on a timer.
 * Objects and peripherals come from RadioTest and are taken away after each test.
 */
using System.Collections.Generic;
using System.Linq;
using RenroFen.Components;
using RenroFen.Helpers;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace RenroFen.Tests
{
	/// <summary>
	/// Deriving from RadioTest means each test's peripherals and objects are removed in Dispose, so
	/// tests start from an empty radio.
	/// </summary>
	public class DeviceManagerTests : RadioTest
	{
		/// <summary>
		/// Set by PlaceUi, so tests can inspect the UI's root, notification area, spinner, scan
		/// button and device list.
		/// </summary>
		GameObject root, notes, spinner, scanButton, list;
		Toggle automatic;

		/// <summary>
		/// The device manager's objects, as its scene builds them: the entry prefab's parts are its
		/// children.
		/// </summary>
		BLEDeviceUI PlaceUi()
		{
			// Each pair names a private field of the entry and the object to put in it; the object
			// names are the names Part later searches for.
			var parts = new (string field, object value)[] { ("deviceIcon", Add<Image>("icon")), ("deviceTypeText", Add<Text>("type")),
				("deviceAddressText", Add<Text>("address")), ("deviceConnectedStatusIcon", Add<Image>("connected")),
				("deviceDisconnectedStatusIcon", Add<Image>("disconnected")), ("lowBatteryWarning", Obj("low")),
				("pendingConnectSpinner", Obj("pending")), ("deviceEnabledToggle", Add<Toggle>("enabled")) };
			var entry = Place<BLEDeviceEntry>(parts);
			// The parts become children of the entry, so every copy the UI makes of this prefab
			// carries its own parts, which Part finds among its children.
			foreach (var (_, part) in parts) (part is GameObject go ? go.transform : ((Component)part).transform).SetParent(entry.transform);
			return Place<BLEDeviceUI>(("deviceEntryPrefab", entry.gameObject), ("lowBatteryNotification", Obj("notification")),
				("deviceManagerRoot", root = Obj("root")), ("notificationRoot", notes = Obj("notes")), ("deviceListObject", (list = Obj("list")).transform),
				("scanningSpinner", spinner = Obj("spinner")), ("scanButton", scanButton = Obj("scan")), ("automaticToggle", automatic = Add<Toggle>("automatic")));
		}

		/// <summary>
		/// The part of the entry at the list's index that has the name.
		/// </summary>
		GameObject Part(int index, string name)
		{
			Transform entry = list.transform.GetChild(index);
			// Single throws unless exactly one child has the name, so duplicate or missing parts
			// fail the test.
			return Enumerable.Range(0, entry.childCount).Select(entry.GetChild).Single(t => t.gameObject.name == name).gameObject;
		}

		[Fact]
		public void DeviceUiGivesEachConnectedDeviceItsOwnEntryWithItsToggle()
		{
			// With no device types, the connector's only role here is to be switched by the
			// automatic-management toggle.
			var connector = Place<BLEAutoConnector>(("deviceTypes", new BLEDeviceType[0]));
			var ui = PlaceUi();
			Assert.True(automatic.isOn);
			Put("40:00:00:01", BLEDeviceType.RalvonexReader);
			var pen = Put("40:00:00:07", BLEDeviceType.RalvonexPen);
			Engine.RunFrame();
			// Devices in range but not connected get no entry.
			Assert.Equal(0, list.transform.childCount);

			BLEDevice device = Device("40:00:00:07");
			Device("40:00:00:01").Connect();
			device.Connect();
			// Two frames let the connection events reach the UI and let it build the entries.
			Support.Frames(2);
			Assert.Equal(2, list.transform.childCount);
			var entry = list.transform.GetChild(1).gameObject.GetComponent<BLEDeviceEntry>();
			// Entries keep connection order: the reader, connected first, is at index 0.
			Assert.Equal("40:00:00:01", list.transform.GetChild(0).gameObject.GetComponent<BLEDeviceEntry>().DeviceAddressText);
			Assert.Equal("40:00:00:07", entry.DeviceAddressText);
			Assert.Equal("Ralvonex Magic Reader", Part(0, "type").GetComponent<Text>().text);
			Assert.Equal("Ralvonex Magic Pen", Part(1, "type").GetComponent<Text>().text);
			Assert.True(Part(1, "connected").activeSelf);

			// A battery of 10 raises one notification and shows the warning on the pen's entry
			// only.
			pen.Battery = 10;
			Support.Frames(2);
			Assert.Equal(1, notes.transform.childCount);
			Assert.True(Part(1, "low").activeSelf);
			Assert.False(Part(0, "low").activeSelf);

			// Switching the entry off disconnects the device, drops it from the stored
			// auto-connect list, shows the disconnected icon and clears its notification.
			entry.EnableDeviceToggle(false);
			Support.Frames(2);
			Assert.False(device.IsConnected);
			Assert.False(new AutoConnectList().HasDevice("40:00:00:07"));
			Assert.True(Part(1, "disconnected").activeSelf);
			Assert.Equal(0, notes.transform.childCount);

			entry.EnableDeviceToggle(true);
			Support.Frames(2);
			Assert.True(device.IsConnected);
			Assert.True(new AutoConnectList().HasDevice("40:00:00:07"));
			// Clears the stored entry, which any new AutoConnectList would otherwise still find.
			new AutoConnectList().RemoveDevice("40:00:00:07");

			// The reader, connected but not on the auto-connect list, also shows up under another
			// id: the scan updates its entry and leaves it connected.
			BLEDevice reader = Device("40:00:00:01");
			Put("40:00:00:01", BLEDeviceType.RalvonexReader);
			ui.StartScan();
			Engine.RunFrame();
			Assert.True(spinner.activeSelf && !scanButton.activeSelf);
			// After 40 frames the scan has ended: the spinner hides and the scan button returns.
			Support.Frames(40);
			Assert.True(!spinner.activeSelf && scanButton.activeSelf);
			Assert.True(reader.IsConnected);

			ui.SetAutomaticManagement(false);
			Assert.False(connector.enabled);
			// The choice is stored as the string "False" under "autoManage".
			Assert.Equal("False", PersistentStorage.GetStoredValue("autoManage"));
			ui.SetAutomaticManagement(true);
			Assert.True(connector.enabled);
		}

		[Fact]
		public void LoaderLoadsTheSceneAgainOnceItsUiIsGoneElseOnlyWarns()
		{
			// With no scene registered, opening only writes a warning, caught here from
			// Console.Error.
			string log = Support.Log(DeviceManagerLoader.OpenDeviceManager);
			Assert.Contains("No device manager scene", log);

			BLEDeviceUI ui = null;
			// The scene factory records the UI it builds so the test can destroy it later.
			Engine.scenes["RenroFen.DeviceUI"] = () => ui = PlaceUi();
			try
			{
				DeviceManagerLoader.OpenDeviceManager();
				Engine.RunFrame();
				Assert.True(root.activeSelf);
				DeviceManagerLoader.CloseDeviceManager();
				Assert.False(root.activeSelf);
				// While the UI still exists, reopening shows it at once, with no frame and no new
				// load.
				DeviceManagerLoader.OpenDeviceManager();
				Assert.True(root.activeSelf);

				// With its UI destroyed the scene loads again, and the old UI takes no more devices.
				GameObject oldList = list;
				Object.Destroy(ui.gameObject);
				DeviceManagerLoader.OpenDeviceManager();
				// After its UI is destroyed, the scene loads again and needs a frame to build.
				Engine.RunFrame();
				Assert.True(root.activeSelf);
				Put("40:00:00:09", BLEDeviceType.RalvonexReader);
				Engine.RunFrame();
				Device("40:00:00:09").Connect();
				Support.Frames(2);
				Assert.Equal(1, list.transform.childCount);
				// The destroyed UI's list gets no entry for the new device.
				Assert.Equal(0, oldList.transform.childCount);
			}
			finally
			{
				// Unregistering keeps the scene from leaking into other tests.
				Engine.scenes.Remove("RenroFen.DeviceUI");
			}
		}

		[Fact]
		public void ManagerTracksConnectedDevicesDetectedOnesWhenAskedAndScans()
		{
			// The scanning manager adds only connected devices until a scan; the auto manager adds
			// every detected device.
			var manager = new DeviceManager { ScanLength = 1f };
			var auto = new DeviceManager { AutoAddDevices = true };
			var added = new List<string>();
			var autoAdded = new List<string>();
			manager.onAddDevice += d => added.Add(d.Address);
			auto.onAddDevice += d => autoAdded.Add(d.Address);
			manager.onScanStart += () => added.Add("start");
			manager.onScanStop += () => added.Add("stop");

			Put("40:00:00:02", BLEDeviceType.RalvonexReader);
			Put("40:00:00:03", BLEDeviceType.RalvonexPen);
			Engine.RunFrame();
			Device("40:00:00:02").Connect();
			Engine.RunFrame();
			manager.StartScanning();
			manager.Update(0.5f);
			manager.Update(0.5f);
			// Three half-second updates cover more than the one-second ScanLength, so the scan has
			// stopped by the end.
			manager.Update(0.5f);

			// The connected reader comes first, then the scan start, the pen found during the
			// scan, and the stop.
			Assert.Equal(new[] { "40:00:00:02", "start", "40:00:00:03", "stop" }, added);
			Assert.Equal(new[] { "40:00:00:02", "40:00:00:03" }, autoAdded);
		}

		[Fact]
		public void LowBatteryWarningShowsOnceUnder25AndHidesAbove35OrOnDisconnect()
		{
			var manager = new DeviceManager();
			var warnings = new List<string>();
			manager.notifications.onDisplayLowBattery += d => warnings.Add("show");
			manager.notifications.onRemoveLowBattery += d => warnings.Add("hide");
			var pen = Put("40:00:00:04", BLEDeviceType.RalvonexPen, battery: 24);
			Engine.RunFrame();
			Device("40:00:00:04").Connect();

			// Worked sequence: 24 shows the warning (under 25); 30 keeps it; 36 hides it (above
			// 35); 30 keeps it hidden; 20 shows it again. The disconnect after the loop hides it.
			foreach (int battery in new[] { 24, 30, 36, 30, 20 })
			{
				pen.Battery = battery;
				Engine.RunFrame();
				manager.Update(0.25f);
				manager.Update(0.25f);
			}
			Device("40:00:00:04").Disconnect();
			Engine.RunFrame();
			manager.Update(0.25f);

			Assert.Equal(new[] { "show", "hide", "show", "hide" }, warnings);
		}

		[Fact]
		public void AutoConnectListIsStoredAndConnectsListedDevicesOnItsTimer()
		{
			// One instance stores the address; a fresh instance reads it back, which shows the
			// list is persisted.
			new AutoConnectList().AddDevice("40:00:00:05");
			var autoConnect = new AutoConnectList();
			var attempts = new List<string>();
			autoConnect.onConnectAttempt += d => attempts.Add(d.Address);
			Put("40:00:00:05", BLEDeviceType.RalvonexReader);
			Put("40:00:00:06", BLEDeviceType.RalvonexReader);
			Engine.RunFrame();

			// The first update attempts only the listed address, not 40:00:00:06.
			autoConnect.Update(0.25f);
			Engine.RunFrame();
			Device("40:00:00:05").Disconnect();
			Engine.RunFrame();
			// After the disconnect, 14 seconds bring no retry; one more second brings the second
			// attempt.
			autoConnect.Update(14f);
			Assert.Equal(new[] { "40:00:00:05" }, attempts);
			autoConnect.Update(1f);
			Assert.Equal(new[] { "40:00:00:05", "40:00:00:05" }, attempts);

			autoConnect.RemoveDevice("40:00:00:05");
			Assert.False(new AutoConnectList().HasDevice("40:00:00:05"));
		}
	}
}
