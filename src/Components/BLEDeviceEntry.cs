/*
 * Drives one row of the device list, showing a device's type, address, connection status,
 * low-battery warning and a pending-connection spinner. It never reads the device itself. Instead,
 * Update calls onRequestState every updateEntryStateFrequency seconds and the owner pushes fresh
 * values back through SetDeviceState. SetConnecting starts a pending phase in which both status
 * icons are hidden and the spinner shows while disconnected. That phase ends when SetDeviceState
 * reports a connection or after connectingTimeout seconds, whichever comes first.
 */
using System;

using UnityEngine;
using UnityEngine.UI;

namespace RenroFen.Components
{
    [AddComponentMenu("RenroFen/UI/BLE Device Entry")]
    class BLEDeviceEntry : MonoBehaviour
    {
        /// <summary>
        /// Seconds between state requests. It runs on scaled Time.deltaTime, so a time scale of 0
        /// stops polling.
        /// </summary>
        [SerializeField]
        private float updateEntryStateFrequency = 0.25f;
        /// <summary>
        /// Seconds the spinner may stay up before the row gives up and asks for the real state
        /// again; it is compared with the float timer.
        /// </summary>
        [SerializeField]
        private int connectingTimeout = 10;

        [SerializeField]
        private Image deviceIcon;
        [SerializeField]
        private Text deviceTypeText;
        [SerializeField]
        private Text deviceAddressText;

        [SerializeField]
        private Image deviceConnectedStatusIcon;
        [SerializeField]
        private Image deviceDisconnectedStatusIcon;
        [SerializeField]
        private GameObject lowBatteryWarning;
        [SerializeField]
        private GameObject pendingConnectSpinner;

        [SerializeField]
        private Toggle deviceEnabledToggle;

        [SerializeField]
        private Sprite unknownDeviceSprite;
        [SerializeField]
        private Sprite penDeviceSprite;
        [SerializeField]
        private Sprite readerDeviceSprite;


        /// <summary>
        /// Receives every state passed to EnableDeviceToggle, whether the call came from the user
        /// or from code.
        /// </summary>
        public System.Action<bool> onEnableToggle;

        public System.Action<BLEDeviceEntry> onRequestState;


        /// <summary>
        /// True from SetConnecting until a connection is reported or the timeout runs out; while it
        /// is set, SetDeviceState hides both status icons.
        /// </summary>
        private bool connecting;

        private float connectingTimer;

        /// <summary>
        /// Counts down; because it starts at 0, the first Update requests state immediately.
        /// </summary>
        private float updateStateTimer;


        public string DeviceAddressText
        {
            get
            {
                // Returns an empty string when no Text is assigned.
                string address = "";
                if (deviceAddressText != null)
                {
                    address = deviceAddressText.text;
                }
                return address;
            }
            set
            {
                if (deviceAddressText != null)
                {
                    deviceAddressText.text = value;
                }
            }
        }

        public void EnableDeviceToggle(bool state)
        {
            if (deviceEnabledToggle != null)
            {
                // Writes the toggle only when its value differs.
                if (deviceEnabledToggle.isOn != state)
                {
                    deviceEnabledToggle.isOn = state;
                }
            }

            // Fires even when the toggle already showed this state, so listeners hear about every
            // call.
            onEnableToggle?.Invoke(state);
        }

        public void SetDeviceType(BLEDeviceType type)
        {
            Sprite sprite = null;
            string name = "";

            // Only the two Ralvonex types have their own cases here; GolemArcanaPen and Unknown
            // both fall through to the default label and sprite.
            switch (type)
            {
                case BLEDeviceType.RalvonexReader:
                    sprite = readerDeviceSprite;
                    name = "Ralvonex Magic Reader";
                    break;
                case BLEDeviceType.RalvonexPen:
                    sprite = penDeviceSprite;
                    name = "Ralvonex Magic Pen";
                    break;
                default:
                    sprite = unknownDeviceSprite;
                    name = "Unknown Device";
                    break;
            }

            deviceTypeText.text = name;
            deviceIcon.sprite = sprite;
        }

        public void SetDeviceState(bool connected, bool lowBattery)
        {
            // A reported connection ends the pending phase early. The battery warning is shown
            // only while connected.
            if (connected)
            {
                lowBatteryWarning.SetActive(lowBattery);

                if (connecting)
                {
                    connectingTimer = 0;
                    pendingConnectSpinner.SetActive(false);
                    connecting = false;
                }
            }
            else
            {
                if (!connecting)
                {
                    lowBatteryWarning.SetActive(false);
                    pendingConnectSpinner.SetActive(false);
                }
                else
                {
                    pendingConnectSpinner.SetActive(true);
                    lowBatteryWarning.SetActive(false);
                }
            }

            // For example, a call with connected false while pending shows only the spinner; once
            // connected, the connected icon shows and the spinner is gone.
            bool showIcon = !connecting;

            this.deviceDisconnectedStatusIcon.gameObject.SetActive(showIcon && !connected);
            this.deviceConnectedStatusIcon.gameObject.SetActive(showIcon && connected);
        }

        /// <summary>
        /// Only sets the flag; the spinner appears on the next SetDeviceState call, which is why
        /// callers follow this with one.
        /// </summary>
        public void SetConnecting()
        {
            this.connecting = true;
            this.connectingTimer = 0;
        }

        private void Update()
        {
            this.updateStateTimer -= Time.deltaTime;
            if (updateStateTimer <= 0)
            {
                this.updateStateTimer = updateEntryStateFrequency;

                onRequestState?.Invoke(this);
            }

            if (connecting)
            {
                this.connectingTimer += Time.deltaTime;
                // With the default of 10, a connection not reported within about 10 seconds of
                // SetConnecting clears the spinner. The row then makes one immediate state request
                // so the icons are redrawn.
                if (this.connectingTimer >= this.connectingTimeout)
                {
                    this.pendingConnectSpinner.SetActive(false);
                    this.connectingTimer = 0;

                    connecting = false;

                    onRequestState?.Invoke(this);
                }
            }
        }
    }
}
