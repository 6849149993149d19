/*
 * A do-nothing RenroFenBase that reports Bluetooth as unsupported and disabled, ignores mode and
 * disconnect requests, and refuses every connection. The empty menu path keeps it out of the Add
 * Component menu.
 */
using UnityEngine;

namespace RenroFen
{
	[AddComponentMenu("")]
	internal class EmptyBlueImpl : RenroFenBase
	{
		public override void Initialize ()
		{
		}

		public override void Uninitialize ()
		{
		}

		public override bool IsBluetoothSupported ()
		{
			return false;
		}

		public override bool IsBluetoothEnabled ()
		{
			return false;
		}

		public override void SetMultiMode (bool enabled)
		{
		}

		public override bool ConnectDevice (BLEDevice device)
		{
			return false;
		}

		public override void DisconnectDevice (BLEDevice device)
		{
		}
	}
}
