// The example plays the game's part: the Unity stand-in is its host, the radio stand-in holds a
// reader and a pen, and each line of standard input is typed as keyboard input for one frame.
using System;
using BleRadio;
using CalmCentral;
using RenroFen;
using RenroFen.Components;
using UnityEngine;

static class Program
{
	static void Main()
	{
		// Listening starts the communication system, and RenroFen with it.
		foreach (string channel in new[] { "NFC", "BLE" })
		{
			Communicator.FindOrCreateChannel(channel).MessageReceived += (user, id, values) =>
				Console.WriteLine($"{channel} message {id}: {string.Join(", ", values)}");
		}
		BLE.DeviceDetected += d => Console.WriteLine($"Detected {d}");
		BLE.DeviceConnected += d => Console.WriteLine($"Connected {d}");
		BLE.DeviceDisconnected += d => Console.WriteLine($"Disconnected {d}");
		BLE.DeviceFailedToConnect += d => Console.WriteLine($"Failed to connect {d}");
		BLE.DeviceRemoved += d => Console.WriteLine($"Removed {d}");

		var game = new GameObject("Game");
		game.SetActive(false);
		var connector = game.AddComponent<BLEAutoConnector>();
		Engine.SetField(connector, "deviceTypes", new[] { BLEDeviceType.RalvonexReader, BLEDeviceType.RalvonexPen });
		Engine.SetField(connector, "maxConnectionCount", 2);
		Engine.SetField(connector, "printInLog", false);
		game.SetActive(true);
		BLEDebugGraph.Show();

		Peripheral reader = Radio.PutInRange("00:11:22:33:44:01", (int)BLEDeviceType.RalvonexReader, 90, 1.5f);
		Peripheral pen = Radio.PutInRange("00:11:22:33:44:02", (int)BLEDeviceType.RalvonexPen, 75, 2f);
		for (int frame = 0; frame < 100 && Array.FindAll(BLE.GetDeviceList(), d => d.IsConnected).Length < 2; frame++)
		{
			Engine.RunFrame();
		}
		reader.Send((int)DeviceDataType.NFCv1, 0xA1, 0xB2, 0xC3, 0xD4);
		pen.Send((int)DeviceDataType.RalvonexPen, 0x01, 0x02, 0x03);
		Engine.RunFrame();

		string line;
		while ((line = Console.ReadLine()) != null)
		{
			Input.inputString = line + "\n";
			Engine.RunFrame();
		}
	}
}
