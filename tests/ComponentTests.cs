using System;
using System.Linq;
using System.Runtime.CompilerServices;
using RenroFen.Components;
using UnityEngine;
using Xunit;

namespace RenroFen.Tests
{
	public class AutoConnectorTests : RadioTest
	{
		static readonly BLEDeviceType[] Readers = { BLEDeviceType.RalvonexReader };

		[Fact]
		public void ConnectsTheNearestIdleListedDeviceInRange()
		{
			Put("20:00:00:01", BLEDeviceType.RalvonexReader, distance: 5f);
			Put("20:00:00:02", BLEDeviceType.RalvonexReader, distance: 2f);
			Put("20:00:00:03", BLEDeviceType.RalvonexPen, distance: 1f);
			Put("20:00:00:04", BLEDeviceType.RalvonexReader, distance: 30f);
			Engine.RunFrame();
			Place<BLEAutoConnector>(("deviceTypes", Readers));
			Support.Frames(8);
			Assert.Equal(new[] { "20:00:00:02" }, Connected());
		}

		[Fact]
		public void TopFirstTakesListOrderThenDistanceUpToTheMaximum()
		{
			Put("20:00:00:05", BLEDeviceType.RalvonexReader, distance: 1f);
			Put("20:00:00:06", BLEDeviceType.RalvonexPen, distance: 9f);
			Put("20:00:00:07", BLEDeviceType.RalvonexPen, distance: 8f);
			Place<BLEAutoConnector>(("deviceTypes", new[] { BLEDeviceType.RalvonexPen, BLEDeviceType.RalvonexReader }),
				("devicePriority", BLEAutoConnector.DevicePriority.TopFirst), ("maxConnectionCount", 2));
			Support.Frames(12);
			Assert.Equal(new[] { "20:00:00:06", "20:00:00:07" }, Connected());
		}

		[Fact]
		public void FailedDeviceWaitsItsTimeoutBeforeARetry()
		{
			Put("20:00:00:08", BLEDeviceType.RalvonexReader).RefusesConnections = true;
			Engine.RunFrame();
			var connector = Place<BLEAutoConnector>(("deviceTypes", Readers), ("failedConnectTimeout", 5f));
			int attempts = 0;
			connector.onConnectAttempt += d => attempts++;
			Support.Frames(16);
			Assert.Equal(1, attempts);
			Support.Frames(12);
			Assert.Equal(2, attempts);
		}

		[Fact]
		public void MultiModeIsSetAndStartsNoConnection()
		{
			Put("20:00:00:09", BLEDeviceType.RalvonexReader);
			Place<BLEAutoConnector>(("deviceTypes", Readers), ("useMultiMode", true));
			Support.Frames(8);
			Assert.True(BLE.MultiMode);
			Assert.Empty(Connected());
		}

		[Fact]
		public void StartsNoConnectionWithoutFocusAndConnectsOnceItReturns()
		{
			Put("20:00:00:10", BLEDeviceType.RalvonexReader);
			Place<BLEAutoConnector>(("deviceTypes", Readers));
			Engine.SetFocus(false);
			Assert.NotNull(Device("20:00:00:10"));
			Support.Frames(8);
			Assert.Empty(Connected());
			Engine.SetFocus(true);
			Support.Frames(8);
			Assert.Equal(new[] { "20:00:00:10" }, Connected());
		}

		[Fact]
		public void WithBluetoothOffItAsksAndSetsNoMultiModeWhenDenied()
		{
			BleRadio.Radio.Enabled = false;
			string log = Support.Log(() => Place<BLEAutoConnector>(("deviceTypes", Readers), ("useMultiMode", true), ("askToEnableBLE", true)));
			Engine.RunFrame();
			Assert.Contains("User denied request to enable bluetooth.", log);
			Assert.False(BLE.MultiMode);
		}

		[Fact]
		public void SecondConnectorReplacesTheFirstOrDestroysItself()
		{
			var first = Place<BLEAutoConnector>(("deviceTypes", Readers));
			var second = Place<BLEAutoConnector>(("deviceTypes", Readers));
			Assert.True(first == null);
			var third = Place<BLEAutoConnector>(("deviceTypes", Readers), ("replaceOldAutoConnector", false));
			Assert.True(third == null);
			Assert.False(second == null);
		}
	}

	public class DebugGraphTests : RadioTest
	{
		static bool Drawn(string label) => GUI.labels.Any(l => l.text == label);

		static readonly Color Selected = new Color(0.376f, 0.56f, 0.36f, 1f), Border = new Color(0, 0, 0, 1f);
		static readonly Color Background = new Color(0.5f, 0.5f, 0.5f, 1f), Detected = new Color(0, 0.5f, 1f, 1f);

		static Rect Rail(Color border) => Graphics.drawn.Single(d => d.color.Equals(border)).rect;

		static void Press(KeyCode key)
		{
			Input.keysDown.Add(key);
			Support.Frames(2);
		}

		static void Pinch(float from, float to)
		{
			Input.touches.Add(new Touch { position = new Vector2(to, 0), deltaPosition = new Vector2(to - from, 0) });
			Input.touches.Add(new Touch());
			Engine.RunFrame();
		}

		/// <summary>
		/// Shows the graph and gives a weak reference to it, kept apart so no local holds it.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		static WeakReference Show()
		{
			BLEDebugGraph.Show();
			return new WeakReference(UnityEngine.Object.FindObjectOfType<BLEDebugGraph>());
		}

		[Fact]
		public void ShowHideAndToggle()
		{
			WeakReference graph = Show();
			Engine.RunFrame();
			Assert.True(Drawn("Detected"));
			BLEDebugGraph.Hide();
			Engine.RunFrame();
			Assert.Empty(GUI.labels);
			BLEDebugGraph.Toggle();
			Engine.RunFrame();
			Assert.True(Drawn("Detected"));
			BLEDebugGraph.Toggle();
			Engine.RunFrame();
			Assert.Empty(GUI.labels);

			// Destroyed, it is held by nothing, BLE's events included.
			BLEDebugGraph.Hide(true);
			GC.Collect();
			GC.WaitForPendingFinalizers();
			Assert.False(graph.IsAlive);
		}

		[Fact]
		public void DetectedDevicesGetRailsThatKeysSelectAndConnect()
		{
			BLEDebugGraph.Show();
			Put("30:00:00:01", BLEDeviceType.RalvonexReader);
			Put("30:00:00:02", BLEDeviceType.RalvonexPen);
			Support.Frames(2);
			Assert.True(Drawn("30:00:00:01 - RalvonexReader"));
			Assert.True(Drawn("30:00:00:02 - RalvonexPen"));
			Assert.True(Rail(Selected).y < Rail(Border).y);

			Press(KeyCode.DownArrow);
			Assert.True(Rail(Selected).y > Rail(Border).y);
			Press(KeyCode.Return);
			Assert.Equal(new[] { "30:00:00:02" }, Connected());
			Press(KeyCode.Return);
			Assert.Empty(Connected());
			Press(KeyCode.UpArrow);
			Press(KeyCode.Return);
			Assert.Equal(new[] { "30:00:00:01" }, Connected());
		}

		[Fact]
		public void ARemovedDeviceSpanEndsAtItsRemovalThoughItWasConnected()
		{
			// A game's handler that throws keeps the graph, which listens after it, from hearing
			// the disconnect, so Removed directly follows Connected.
			BLEDeviceCallback failing = d => throw new InvalidOperationException();
			BLE.DeviceDisconnected += failing;
			try
			{
				BLEDebugGraph.Show();
				var reader = Put("30:00:00:03", BLEDeviceType.RalvonexReader);
				Engine.RunFrame();
				Device("30:00:00:03").Connect();
				Engine.RunFrame();
				Support.Log(reader.LeaveRange);
				Support.Frames(4);
			}
			finally
			{
				BLE.DeviceDisconnected -= failing;
			}
			float railEnd = Rail(Background).xMax;
			Assert.All(Graphics.drawn.Where(d => d.color.Equals(Detected)), d => Assert.True(d.rect.xMax < railEnd - 10));
		}

		[Fact]
		public void ZoomStaysWithinOneToSixHundredSeconds()
		{
			BLEDebugGraph.Show();
			Pinch(1000f, 10f);
			Assert.True(Drawn("T -10:00:000"));
			Pinch(10f, 1000f);
			Assert.True(Drawn("T -00:01:000"));
		}

		public override void Dispose()
		{
			BLEDebugGraph.Hide(true);
			base.Dispose();
		}
	}
}
