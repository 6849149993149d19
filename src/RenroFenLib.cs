/*
 * Queues BLE events pushed from any thread and runs them on the update path. PushEvent and
 * GetNextEvent share one lock around the queue. OnUpdated and OnLostFocus drain the queue by
 * executing each event against this instance, and the internal On...Event methods forward event
 * data to the base class handlers.
 */
using UnityEngine;
using System.Collections.Generic;

namespace RenroFen
{
	internal abstract class RenroFenLib : RenroFenBase
	{
		private object eventLock = new object ();
		private Queue<BLEEvent> eventQueue = new Queue<BLEEvent> ();
  
        protected RenroFenLib()
        {
        }

		protected override void OnUpdated(float dt)
		{
			base.OnUpdated (dt);

			// Each event is dequeued under the lock but executed outside it, so a slow event does
			// not hold up threads calling PushEvent. Events pushed during execution are run in
			// this same loop.
			BLEEvent currentEvent = null;

			// execute each event in the event queue
			while ((currentEvent = GetNextEvent ()) != null)
			{
				currentEvent.Execute (this);
			}
		}

		protected override void OnLostFocus()
		{
			base.OnLostFocus ();

			// empty any events sent during OnLostFocus() to prevent
			// spurious messages from being sent to plugins
			BLEEvent currentEvent = null;

			// execute each event in the event queue
			while ((currentEvent = GetNextEvent ()) != null)
			{
				currentEvent.Execute (this);
			}
		}

		private BLEEvent GetNextEvent()
		{
			BLEEvent result = null;

			// Null means both an empty queue and the drain loop's stop signal, so a pushed null
			// would end a drain early.
			lock (eventLock)
			{
				if (eventQueue.Count > 0)
				{
					result = eventQueue.Dequeue ();
				}
			}

			return result;
		}

		protected void PushEvent(BLEEvent ev)
		{
			lock (eventLock)
			{
				eventQueue.Enqueue (ev);
			}
		}

		/// <summary>
		/// These methods only forward to the base class handlers and add no queuing, so they run on
		/// whatever thread calls them.
		/// </summary>
		internal void OnDeviceTypeEvent(string device, BLEDeviceType deviceType)
		{
			OnUpdateDeviceType (device, deviceType);
		}

		internal void OnDeviceBatteryEvent(string device, int battery)
		{
			OnUpdateDeviceBattery (device, battery);
		}

		internal void OnDeviceDistanceEvent(string device, float distance)
		{
			OnUpdateDeviceDistance (device, distance);
		}

		internal void OnDeviceConnectedEvent(string device, bool connected)
		{
			OnUpdateDeviceConnected (device, connected);
		}

		internal void OnDeviceConnectingEvent(string device, bool connecting)
		{
			OnUpdateDeviceConnecting (device, connecting);
		}

		internal void OnDeviceAllEvent(string device, BLEDeviceType deviceType, int battery, float distance, bool connected, bool connecting)
		{
			OnUpdateDeviceFull (device, deviceType, battery, distance, connected, connecting);
		}

		internal void OnRemoveDeviceEvent(string device)
		{
			OnDeviceRemoved (device);
		}

		internal void OnDeviceDataEvent(string device, DeviceDataType dataType, int sequence, byte[] data)
		{
			OnDeviceDataReceived (device, dataType, sequence, data);
		}

		internal void OnMultiModeEvent(bool multiMode)
		{
			OnMultiModeStatus (multiMode);
		}

	    internal void OnDeviceShutdownEvent(string device, DeviceShutdownType shutdownType)
	    {
	        OnDeviceShutdown(device, shutdownType);
	    }
	    internal void OnDeviceAddressEvent(string device, string address)
	    {
	        OnDeviceAddress(device, address);
	    }
    }
}
