/*
 * Records Bluetooth LE events per device address and draws them each frame as a scrolling
 * timeline, with one horizontal rail per device covering the last `scale` seconds of unscaled
 * time. The static BLE events feed BLE_DeviceDetected and PushDeviceEvent, which append
 * timestamped BLEEvent entries to a TrackedDevice in the `devices` dictionary. Each frame,
 * OnRenderObject turns every device's full event list into StateNode span trees and draws them as
 * textured bars, while OnGUI draws the time labels, device names and colour legend over the same
 * pixel rectangle. Update reads keyboard, mouse, touch and TV-remote input to move the selection,
 * connect or disconnect the selected device, and change the zoom. The static singleInstance is
 * shared by Show, Hide, Toggle, Awake and OnDestroy to keep one active graph.
 */
using RenroFen;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Unity GUI tool that visualizes incoming BLE events. There may only be one instance of this script at a single time.
/// </summary>
[AddComponentMenu("RenroFen/BLE Debug Graph")]
public class BLEDebugGraph : MonoBehaviour
{
    /// <summary>
    /// Each value maps to one texture in GetEventTexture; only Connected and Detected open spans in
    /// CreateStateNode, and every other type becomes a single instant.
    /// </summary>
    private enum BLEEventType
    {
        Detected, Disconnected, Connected, Connecting, FailedConnecting, Removed, Data
    }
    /// <summary>
    /// An event's time is taken when the BLE handler runs, not reported by the device.
    /// </summary>
    private class BLEEvent
    {
        private float timestamp;
        private BLEEventType type;
        
        public float Timestamp { get { return timestamp; } }
        public BLEEventType Type { get { return type; } }

        public BLEEvent(BLEEventType type)
        {
            this.type = type;
            // Uses the same unscaled clock that OnRenderObject and OnGUI use for the window, so
            // markers line up with the window and changes to Time.timeScale do not shift them.
            timestamp = Time.unscaledTime;
        }
    }

    /// <summary>
    /// A time span with a state and nested child spans. Children are drawn after their parent, so
    /// they paint over it. The trees are rebuilt from the event list every frame.
    /// </summary>
    private class StateNode
    {
        private List<StateNode> childNodes = new List<StateNode>();
        private float fromTime;
        private float toTime;
        private BLEEventType state;

        public float FromTime { get { return fromTime; } set { fromTime = value; } }
        public float ToTime { get { return toTime; } set { toTime = value; } }
        public BLEEventType State { get { return state; } set { state = value; } }
        public List<StateNode> Children { get { return childNodes; } set { childNodes = value; } }

        public bool ContainsTime(float time)
        {
            // Both ends are inclusive, so a zero-length span at time t contains t.
            return time >= fromTime && time <= toTime;
        }

        /// <summary>
        /// True when [begin, end] and [fromTime, toTime] share at least one point. Example: a node
        /// spanning 2..5 and a window 1..6 put neither window end inside the node, but begin &lt;=
        /// 2 &lt;= end, so the third test returns true. A window 6..9 fails all four tests.
        /// </summary>
        public bool OverlapTimespan(float begin, float end)
        {
            if (ContainsTime(begin))
            {
                return true;
            }

            if (ContainsTime(end))
            {
                return true;
            }

            if(begin <= fromTime && end >= fromTime)
            {
                return true;
            }

            if(end >= toTime && begin <= toTime)
            {
                return true;
            }

            return false;
        }

        public StateNode(BLEEventType state)
        {
            this.state = state;
            // Covers the whole float range, so any window overlaps it.
            this.fromTime = float.MinValue;
            this.toTime = float.MaxValue;
        }

        /// <summary>
        /// A zero-length span at one instant.
        /// </summary>
        public StateNode(BLEEventType state, float time)
        {
            this.state = state;
            this.fromTime = time;
            this.toTime = time;
        }

        public StateNode(BLEEventType state, float fromTime, float toTime)
        {
            this.state = state;
            this.fromTime = fromTime;
            this.toTime = toTime;
        }
    }
    
    /// <summary>
    /// Per-address record. Device is replaced on each new detection, so connect actions use the
    /// latest BLEDevice object. Removed only blocks the connect action; the rail and its history
    /// stay.
    /// </summary>
    private class TrackedDevice
    {
        private BLEDevice device;
        private List<BLEEvent> events = new List<BLEEvent>();

        public BLEDevice Device { get { return device; } set { device = value; } }
        public List<BLEEvent> Events { get { return events; } }
        public bool Removed { get; set; }

        public TrackedDevice(BLEDevice device)
        {
            this.device = device;
        }
    }

    /// <summary>
    /// Graph area as fractions of the screen, measured from the top-left corner. Callers turn it
    /// into pixels by multiplying by Screen.width and Screen.height. Example at 1920x1080 with the
    /// defaults: x 192, y 864, width 1536, height 162.
    /// </summary>
    [SerializeField] private Rect NormalizedDestination = new Rect(0.1f, 0.8f, 0.8f, 0.15f);
    [SerializeField] private Color BorderColor = new Color(0, 0, 0, 1.0f);
    [SerializeField] private Color SelectedBorderColor = new Color(0.376f, 0.56f, 0.36f, 1.0f);
    [SerializeField] private Color BackgroundColor = new Color(0.5f, 0.5f, 0.5f, 1.0f);
    [SerializeField] private Color DetectedColor = new Color(0, 0.5f, 1.0f, 1.0f);
    [SerializeField] private Color RemovedColor = new Color(0.156f, 0, 1.0f, 1.0f);
    [SerializeField] private Color FailedToConnect = new Color(1.0f, 0, 0, 1.0f);
    [SerializeField] private Color ConnectedColor = new Color(0, 1.0f, 0, 1.0f);
    [SerializeField] private Color DisconnectedColor = new Color(1.0f, 0.56f, 0.015f, 1.0f);
    [SerializeField] private Color ConnectingColor = new Color(1.0f, 0.92f, 0.015f, 1.0f);
    [SerializeField] private Color DeviceDataColor = new Color(1.0f, 0, 1.0f, 1.0f);
    [SerializeField] private Color EventColor = new Color(1.0f, 1.0f, 1.0f, 1.0f);
    [SerializeField] private Color TickColor = new Color(0.455f, 0.455f, 0.455f, 0.47f);
    [SerializeField] private Color TickColorBold = new Color(0.27f, 0.27f, 0.27f, 0.752f);
    [SerializeField] private Color FontColor = Color.white;
    
    /// <summary>
    /// Built from the colour fields by RegenerateTextures. Colours changed in the Inspector after
    /// that show only once the textures are regenerated.
    /// </summary>
    private Texture2D BorderTexture;
    private Texture2D SelectedBorderTexture;
    private Texture2D BackgroundTexture;
    private Texture2D DetectedTexture;
    private Texture2D RemovedTexture;
    private Texture2D FailedConnectTexture;
    private Texture2D ConnectedTexture;
    private Texture2D DisconnectedTexture;
    private Texture2D ConnectingTexture;
    private Texture2D DeviceDataTexture;
    private Texture2D EventTexture;
    private Texture2D TickTexture;
    private Texture2D TickTextureBold;
    private GUIStyle deviceInfoStyle;
    /// <summary>
    /// Index of the selected rail, in the dictionary's enumeration order. GetDeviceArray and
    /// VisualizeEvents both read the devices in that order, so the same index names the same device
    /// in input, labels and drawing.
    /// </summary>
    private int selectedIndex;
    private TrackedDevice[] deviceCache;

    /// <summary>
    /// Width of the visible time window in seconds. Update clamps it to 1..600.
    /// </summary>
    private float scale = 10.0f;
    /// <summary>
    /// Keyed by BLEDevice.Address. Entries are added only on detection and never removed, so a
    /// removed device keeps its rail.
    /// </summary>
    private Dictionary<string, TrackedDevice> devices = new Dictionary<string, TrackedDevice>();

    /// <summary>
    /// A 1x1 texture that Graphics.DrawTexture stretches to fill any rectangle. Apply(false, true)
    /// uploads it without mipmaps and makes it no longer readable from script.
    /// </summary>
    private Texture2D CreateColorTexture(Color color)
    {
        Texture2D tex = new Texture2D(1, 1);
        tex.SetPixel(0, 0, color);
        tex.wrapMode = TextureWrapMode.Repeat;
        tex.Apply(false, true);
        return tex;
    }

    /// <summary>
    /// Called from Awake, and lazily from the render paths when a texture field is still null.
    /// </summary>
    private void RegenerateTextures()
    {
        BorderTexture = CreateColorTexture(BorderColor);
        SelectedBorderTexture = CreateColorTexture(SelectedBorderColor);
        BackgroundTexture = CreateColorTexture(BackgroundColor);
        DetectedTexture = CreateColorTexture(DetectedColor);
        RemovedTexture = CreateColorTexture(RemovedColor);
        FailedConnectTexture = CreateColorTexture(FailedToConnect);
        ConnectedTexture = CreateColorTexture(ConnectedColor);
        DisconnectedTexture = CreateColorTexture(DisconnectedColor);
        ConnectingTexture = CreateColorTexture(ConnectingColor);
        DeviceDataTexture = CreateColorTexture(DeviceDataColor);
        EventTexture = CreateColorTexture(EventColor);
        TickTexture = CreateColorTexture(TickColor);
        TickTextureBold = CreateColorTexture(TickColorBold);
    }

    /// <summary>
    /// GUI.skin may only be read inside OnGUI, so OnGUI calls this lazily instead of Awake.
    /// </summary>
    private void RegenerateGUIStyles()
    {
        deviceInfoStyle = new GUIStyle(GUI.skin.label);
        deviceInfoStyle.fontStyle = FontStyle.Bold;
        deviceInfoStyle.fontSize = 24;
    }

    /// <summary>
    /// Shows the graph instance. If not previously created it will be added to the scene on its own hidden game object
    /// which is moved to DontDestroyOnLoad.
    /// </summary>
    public static void Show()
    {
        // Re-enables the existing instance instead of making a second one, which Awake would
        // otherwise disable as a duplicate.
        if (singleInstance != null)
        {
            singleInstance.enabled = true;
            return;
        }

        var objectToAttach = new GameObject("__BLEDebugGraph");
        // Hide(true) looks for this exact name and these flags to decide whether the whole object
        // can be destroyed.
        objectToAttach.hideFlags = HideFlags.HideAndDontSave;
        singleInstance = objectToAttach.AddComponent<BLEDebugGraph>();
        // Keeps the graph, and the event history it holds, across scene loads.
        DontDestroyOnLoad(objectToAttach);
    }

    /// <summary>
    /// Hides the graph by either destroying the component or the game object it is attached to. If the component is attached
    /// to a game object with other components you should create a new instance if you future need it. If the component is attached
    /// to its own game object it will destroy the object instead.
    /// </summary>
    /// <param name="destroy">If true any game objects owned by this component will be destroyed.</param>
    public static void Hide(bool destroy = false)
    {
        if (singleInstance != null)
        {
            if (destroy)
            {
                GameObject owningGameObject = singleInstance.gameObject;
                // Only an object created by Show matches both the name and the flags. For a
                // component placed on some other object, only the component is destroyed, so the
                // object's other components survive.
                if (owningGameObject.name == "__BLEDebugGraph" && owningGameObject.hideFlags == HideFlags.HideAndDontSave)
                {
                    Destroy(singleInstance.gameObject);
                }
                else
                {
                    Destroy(singleInstance);
                }
                // Cleared at once because Destroy takes effect later in the frame; a Show before
                // then creates a fresh object instead of re-enabling the dying one.
                singleInstance = null;
            }
            else
            {
                // Disabling stops Update and OnGUI, but the BLE handlers stay subscribed, so
                // events keep being recorded while the graph is hidden.
                singleInstance.enabled = false;
            }
        }
    }

    /// <summary>
    /// Calls show if the instance is hidden or hide if it is visible
    /// </summary>
    public static void Toggle()
    {
        // With no instance, Toggle creates one. Otherwise it flips the enabled state through Show
        // or Hide.
        if (singleInstance != null)
        {
            if (singleInstance.enabled)
            {
                Hide();
            }
            else
            {
                Show();
            }
        }
        else
        {
            Show();
        }
    }

    /// <summary>
    /// Assigned instance
    /// </summary>
    private static BLEDebugGraph singleInstance;

    void Awake()
    {
        // A duplicate is disabled but still regenerates textures and subscribes below, so it
        // records events too. Its OnDestroy leaves the registered instance alone.
        if(singleInstance != null)
        {
            Debug.LogError("There should only be one instance of BLEDebugGraph.", gameObject);
            this.enabled = false;
        }
        else
        {
            singleInstance = this;
        }

        RegenerateTextures();
        // These are static events, so each subscription must be matched by the removal in
        // OnDestroy. Without that, a destroyed component would still receive callbacks.
        BLE.DeviceDetected += BLE_DeviceDetected;
        BLE.DeviceRemoved += BLE_DeviceRemoved;
        BLE.DeviceConnected += BLE_DeviceConnected;
        BLE.DeviceFailedToConnect += BLE_DeviceFailedToConnect;
        BLE.DeviceDisconnected += BLE_DeviceDisconnected;
        BLE.DeviceDataReceived += BLE_DeviceDataReceived;
    }

    void OnDestroy()
    {
        // Only the registered instance clears the reference, so destroying a duplicate does not
        // orphan the live graph.
        if(singleInstance == this)
        {
            singleInstance = null;
        }

        BLE.DeviceDetected -= BLE_DeviceDetected;
        BLE.DeviceRemoved -= BLE_DeviceRemoved;
        BLE.DeviceConnected -= BLE_DeviceConnected;
        BLE.DeviceFailedToConnect -= BLE_DeviceFailedToConnect;
        BLE.DeviceDisconnected -= BLE_DeviceDisconnected;
        BLE.DeviceDataReceived -= BLE_DeviceDataReceived;

        // Runtime textures are not freed with the component.
        foreach (Texture2D texture in new Texture2D[] { BorderTexture, SelectedBorderTexture, BackgroundTexture, DetectedTexture, RemovedTexture, FailedConnectTexture,
            ConnectedTexture, DisconnectedTexture, ConnectingTexture, DeviceDataTexture, EventTexture, TickTexture, TickTextureBold })
        {
            Destroy(texture);
        }
    }

    private void BLE_DeviceDataReceived(BLEDevice device, DeviceDataType dataType, int sequence, byte[] data)
    {
        // Each data packet is logged as an instant event; its type, sequence and payload are
        // ignored.
        PushDeviceEvent(device.Address, BLEEventType.Data);
    }

    private void BLE_DeviceDisconnected(BLEDevice device)
    {
        PushDeviceEvent(device.Address, BLEEventType.Disconnected);
    }

    private void BLE_DeviceFailedToConnect(BLEDevice device)
    {
        PushDeviceEvent(device.Address, BLEEventType.FailedConnecting);
    }

    private void BLE_DeviceConnected(BLEDevice device)
    {
        PushDeviceEvent(device.Address, BLEEventType.Connected);
    }

    private void BLE_DeviceRemoved(BLEDevice device)
    {
        // The event is appended before the flag is set. For an address never detected, both the
        // push and the flag update do nothing.
        PushDeviceEvent(device.Address, BLEEventType.Removed);
        if(devices.ContainsKey(device.Address))
        {
            devices[device.Address].Removed = true;
        }
    }

    private void BLE_DeviceDetected(BLEDevice device)
    {
        TrackedDevice tracker = null;
        // Detection is the only path that creates a tracker. When an address is detected again,
        // its history is kept, the BLEDevice reference is replaced and Removed is cleared.
        if (!devices.ContainsKey(device.Address))
        {
            tracker = new TrackedDevice(device);
            devices.Add(device.Address, tracker);
        }
        else
        {
            tracker = devices[device.Address];
            tracker.Device = device;
        }

        tracker.Removed = false;
        tracker.Events.Add(new BLEEvent(BLEEventType.Detected));
    }

    private void PushDeviceEvent(string deviceAddress, BLEEventType type)
    {
        TrackedDevice tracker = null;
        // Events for an address that has no tracker yet are dropped, so a device's timeline starts
        // at its first detection.
        if (devices.TryGetValue(deviceAddress, out tracker))
        {
            tracker.Events.Add(new BLEEvent(type));
        }
    }

    /// <summary>
    /// Returns null for an empty collection. Otherwise it copies the values, in the collection's
    /// enumeration order, into `cache` when its length matches, or into a new array sized to the
    /// count. The `devices` parameter shadows the field.
    /// </summary>
    private TrackedDevice[] GetDeviceArray(TrackedDevice[] cache, ICollection<TrackedDevice> devices)
    {
        TrackedDevice[] returnValue = null;
        if (devices.Count > 0)
        {
            if (cache == null || cache.Length != devices.Count)
            {
                cache = new TrackedDevice[devices.Count];
            }
            devices.CopyTo(cache, 0);
            returnValue = cache;
        }

        return returnValue;
    }

    /// <summary>
    /// Acts on the selected rail. If the device is connected it disconnects; if it is neither
    /// connected nor connecting it starts a connection. A Connecting event is logged only when
    /// Connect() returns true. Disconnection is logged later through the BLE callback, not here.
    /// Removed devices are ignored.
    /// </summary>
    private void DeviceEntryPressed()
    {
        if(devices.Count > 0)
        {
            var orderedList = GetDeviceArray(deviceCache, devices.Values);
            // Guards the index against the array length.
            if(orderedList != null && selectedIndex < orderedList.Length && orderedList[selectedIndex].Removed == false)
            {
                BLEDevice device = orderedList[selectedIndex].Device;
                
                if (device.IsConnected)
                {
                    device.Disconnect();
                }
                else if(device.IsConnecting == false)
                {
                    if(device.Connect())
                    {
                        PushDeviceEvent(device.Address, BLEEventType.Connecting);
                    }
                }
            }
        }
    }

    private bool IsPositionInsideGraph(Vector2 position)
    {
        // Same pixel rectangle as OnGUI and OnRenderObject use. The position must already be in
        // top-left-origin coordinates.
        Rect destination = new Rect(NormalizedDestination.xMin * Screen.width, NormalizedDestination.yMin * Screen.height, NormalizedDestination.width * Screen.width, NormalizedDestination.height * Screen.height);

        return destination.Contains(position);
    }

    /// <summary>
    /// Rails split the height equally. Example: graph height 162 px with 3 devices and a click 100
    /// px below the top gives floor(100 / 162 * 3) = floor(1.85) = 1, the second rail.
    /// </summary>
    private int GetDeviceIndexAtPosition(Vector2 position)
    {
        float fromY = NormalizedDestination.yMin * Screen.height;
        float destHeight = NormalizedDestination.height * Screen.height;
        return Mathf.FloorToInt(((position.y - fromY) / destHeight) * devices.Count);
    }

    private void UpdateTvInput()
    {
        // A remote's Menu key activates the current selection without changing it.
        if (Input.GetKeyDown(KeyCode.Menu))
        {
            DeviceEntryPressed();
        }
    }

    /// <summary>
    /// Tap selection takes two steps: the first tap on a rail only selects it, and a tap on the
    /// rail already selected activates it through DeviceEntryPressed.
    /// </summary>
    private void UpdateTouchInput()
    {
        if (Input.touchCount == 1)
        {
            if(Input.GetTouch(0).phase == TouchPhase.Began)
            {
                Vector2 mousePosition = Input.mousePosition;
                // Input coordinates have their origin at the bottom left, while the graph
                // rectangle is measured from the top, so y is flipped.
                mousePosition.y = Screen.height - mousePosition.y;
                if (IsPositionInsideGraph(mousePosition))
                {
                    int newIndex = GetDeviceIndexAtPosition(mousePosition);
                    bool fireAction = (selectedIndex == newIndex);
                    selectedIndex = newIndex;
                    
                    if(fireAction)
                    {
                        DeviceEntryPressed();
                    }
                }
            }
        }
    }

    /// <summary>
    /// Same select-then-activate rule as touch, using the left mouse button.
    /// </summary>
    private void UpdateMouseInput()
    {
        if (Input.GetMouseButtonDown(0))
        {
            Vector2 mousePosition = Input.mousePosition;
            mousePosition.y = Screen.height - mousePosition.y;
            if (IsPositionInsideGraph(mousePosition))
            {
                int newIndex = GetDeviceIndexAtPosition(mousePosition);
                bool fireAction = (selectedIndex == newIndex);
                selectedIndex = newIndex;

                if (fireAction)
                {
                    DeviceEntryPressed();
                }
            }
        }
    }

    /// <summary>
    /// Up and Down move the selection one rail per key press. Held Left and Right change the window
    /// by GetScaleSpeed seconds every frame: Left widens it (zoom out) and Right narrows it.
    /// </summary>
    private void UpdateKeyboardInput()
    {
        if (Input.GetKeyDown(KeyCode.DownArrow))
        {
            selectedIndex++;
        }
        if (Input.GetKeyDown(KeyCode.UpArrow))
        {
            selectedIndex--;
        }

        if (Input.GetKey(KeyCode.LeftArrow))
        {
            scale += GetScaleSpeed();
        }
        if (Input.GetKey(KeyCode.RightArrow))
        {
            scale -= GetScaleSpeed();
        }

        // Keeps the selection on an existing rail. With no devices the range is 0..-1, and
        // Mathf.Clamp then returns -1, which DeviceEntryPressed never uses because it checks the
        // count first.
        selectedIndex = Mathf.Clamp(selectedIndex, 0, devices.Count - 1);

        if(Input.GetKeyDown(KeyCode.Return))
        {
            DeviceEntryPressed();
        }
    }

    /// <summary>
    /// A single speed factor shared by keyboard, pinch and wheel zoom.
    /// </summary>
    private float GetScaleSpeed()
    {
        return 1.0f;
    }

    /// <summary>
    /// Pinch zoom from two touches. The distance between them last frame minus the distance now is
    /// added to scale. Example: fingers moving from 300 px to 200 px apart add 100 seconds before
    /// Update's clamp, so pinching in shows more time.
    /// </summary>
    private void UpdateTouchZoom()
    {
        if (Input.touchCount == 2)
        {
            Touch touch0 = Input.GetTouch(0);
            Touch touch1 = Input.GetTouch(1);

            Vector2 touch0PrevPos = touch0.position - touch0.deltaPosition;
            Vector2 touch1PrevPos = touch1.position - touch1.deltaPosition;

            float prevTouchDeltaMag = (touch0PrevPos - touch1PrevPos).magnitude;
            float touchDeltaMag = (touch0.position - touch1.position).magnitude;

            float deltaMagnitudeDiff = prevTouchDeltaMag - touchDeltaMag;

            scale += deltaMagnitudeDiff * GetScaleSpeed();
        }
    }

    private void UpdateWheelZoom()
    {
        // Normalizing makes any scroll step change the window by exactly 1 second whatever its
        // size. Scrolling up (positive y) narrows the window. A zero delta normalizes to zero, so
        // there is no change.
        scale -= Input.mouseScrollDelta.normalized.y * GetScaleSpeed();
    }

    /// <summary>
    /// Keyboard input runs first, including the selection clamp, then pointer, remote and zoom
    /// input. The final clamp keeps the window between 1 and 600 seconds, so the render code never
    /// divides by a zero or negative window.
    /// </summary>
    void Update()
    {
        UpdateKeyboardInput();

        if (Input.touchSupported)
        {
            UpdateTouchInput();
        }

        // When touches also produce simulated mouse input, the mouse path is skipped, so one tap
        // is not handled twice.
        if (Input.touchSupported == false || Input.simulateMouseWithTouches == false)
        {
            UpdateMouseInput();
        }

        UpdateTvInput();
        UpdateTouchZoom();
        UpdateWheelZoom();

        scale = Mathf.Clamp(scale, 1.0f, 600.0f);
    }

    /// <summary>
    /// The position is offset by relativeTo's origin, while the size is absolute. The returned
    /// rectangle lets callers nest drawings, such as a rail's inner rectangle inside its border.
    /// </summary>
    private Rect RenderRectangle(float positionX, float positionY, float width, float height, Texture2D texture, Rect relativeTo)
    {
        Rect destination = new Rect(positionX + relativeTo.x, positionY + relativeTo.y, width, height);
        Graphics.DrawTexture(destination, texture);
        return destination;
    }

    /// <summary>
    /// Draws vertical lines every tickSeconds, aligned to multiples of tickSeconds in absolute
    /// time. ticksPosn is the pixel gap between lines, and the level is skipped when it is under 10
    /// px. Example: a 1500 px rail showing 10 s with 0.1 s ticks gives 100 ticks 15 px apart, so
    /// they are drawn; at 20 s the gap is 7.5 px and they vanish.
    /// </summary>
    private void RenderTimeTicks(float timeFrom, float tickSeconds, float deltaSeconds, float width, Texture2D texture, Rect relativeTo)
    {
        float ticks = deltaSeconds / tickSeconds;
        float ticksPosn = relativeTo.width / ticks;

        if(ticksPosn < 10.0f)
        {
            return;
        }

        float posn = timeFrom / tickSeconds;
        // Shifts the first line to the next multiple of tickSeconds. Example: timeFrom 12.3 with 1
        // s ticks gives a fraction of 0.3 and an offset of 0.7 of a gap, so the first line falls
        // at 13.0 s. With a fraction of 0, the offset is a whole gap.
        float offset = (1.0f - (posn - Mathf.FloorToInt(posn))) * ticksPosn;
        for (int i = 0; i < (int)ticks + 1; i++)
        {
            float xPosn = i * ticksPosn + offset;
            if (xPosn <= relativeTo.width)
            {
                RenderRectangle(xPosn, 0, width, relativeTo.height, texture, relativeTo);
            }
        }
    }
    
    private void RenderEventMarker(float timeFrom, float timeEvent, float timeDelta, Texture2D texture, Rect relativeTo)
    {
        // Example: a window 100..110 s and an event at 107.5 s give 0.75, which is 1125 px on a
        // 1500 px rail. The marker is a 2 px line over the full rail height.
        float deltaPerc = (timeEvent - timeFrom) / timeDelta;
        float destinationX = relativeTo.width * deltaPerc;

        RenderRectangle(destinationX, 0, 2.0f, relativeTo.height, texture, relativeTo);
    }

    private Texture2D GetEventTexture(BLEEventType type)
    {
        // Any type not listed keeps the white EventTexture, which is also used for the
        // current-time marker.
        Texture2D colorToUse = EventTexture;
        switch (type)
        {
            case BLEEventType.Detected:
                colorToUse = DetectedTexture;
                break;

            case BLEEventType.Connected:
                colorToUse = ConnectedTexture;
                break;

            case BLEEventType.Disconnected:
                colorToUse = DisconnectedTexture;
                break;

            case BLEEventType.Connecting:
                colorToUse = ConnectingTexture;
                break;

            case BLEEventType.FailedConnecting:
                colorToUse = FailedConnectTexture;
                break;

            case BLEEventType.Data:
                colorToUse = DeviceDataTexture;
                break;

            case BLEEventType.Removed:
                colorToUse = RemovedTexture;
                break;
        }

        return colorToUse;
    }
    
    /// <summary>
    /// Clips the span to the window, turns it into a bar across the full rail height, and then
    /// recurses into the children so they paint over the parent. Example: window 100..110 s and a
    /// span 95..104 s clip to 100..104, which is 0..0.4 of the width, or 0..600 px on a 1500 px
    /// rail. Open spans ending at float.MaxValue clip to the window's end. Instant nodes give a
    /// zero-width rectangle, so they show only through the markers.
    /// </summary>
    private void RenderStateGraph(StateNode stateNode, float timeFrom, float timeTo, Rect relativeTo)
    {
        float deltaTime = timeTo - timeFrom;

        Texture2D texture = GetEventTexture(stateNode.State);
        
        float fromTime = Mathf.Max(timeFrom, stateNode.FromTime);
        float toTime = Mathf.Min(timeTo, stateNode.ToTime);

        float normalizedFromPosn = (fromTime - timeFrom) / deltaTime;
        float normalizedToPosn = (toTime - timeFrom) / deltaTime;

        normalizedFromPosn = Mathf.Clamp01(normalizedFromPosn);
        normalizedToPosn = Mathf.Clamp01(normalizedToPosn);

        float fromX = relativeTo.width * normalizedFromPosn;
        float toX = relativeTo.width * normalizedToPosn;
        
        RenderRectangle(fromX, 0, toX - fromX, relativeTo.height, texture, relativeTo);

        for(int i = 0; i < stateNode.Children.Count; ++i)
        {
            RenderStateGraph(stateNode.Children[i], timeFrom, timeTo, relativeTo);
        }
    }

    /// <summary>
    /// Builds the node starting at eventIndex and reports in endIndex the last event it used, so
    /// the caller resumes after it. Trace for [Detected, Connecting, Connected, Data, Disconnected,
    /// Removed]: Detected takes Connecting as an instant child, then recurses at Connected, which
    /// takes Data and closes at Disconnected with endIndex 4. Detected then closes at Removed with
    /// endIndex 5.
    /// </summary>
    private StateNode CreateStateNode(int eventIndex, List<BLEEvent> events, out int endIndex)
    {
        BLEEvent thisEvent = events[eventIndex];
        
        StateNode node = new StateNode(thisEvent.Type, thisEvent.Timestamp, thisEvent.Timestamp);
        
        // Only Connected and Detected open spans; every other type uses just its own event.
        if(thisEvent.Type != BLEEventType.Connected && thisEvent.Type != BLEEventType.Detected)
        {
            endIndex = eventIndex;
            return node;
        }
        
        endIndex = eventIndex;
        // A Detected span closes only on Removed. A Connected span closes on Disconnected,
        // FailedConnecting or Removed, and leaves a Removed to the Detected span around it, which
        // ends there too. Events in between become child spans.
        for(int i = eventIndex + 1; i < events.Count; ++i)
        {
            if(thisEvent.Type == BLEEventType.Connected)
            {
                if(events[i].Type == BLEEventType.Disconnected || events[i].Type == BLEEventType.FailedConnecting || events[i].Type == BLEEventType.Removed)
                {
                    endIndex = events[i].Type == BLEEventType.Removed ? i - 1 : i;
                    node.ToTime = events[i].Timestamp;
                    return node;
                }
            }

            if(thisEvent.Type == BLEEventType.Detected)
            {
                if (events[i].Type == BLEEventType.Removed)
                {
                    endIndex = i;
                    node.ToTime = events[i].Timestamp;
                    return node;
                }
            }

            // Passing i as the out argument moves the loop past every event the child used; ++i
            // then steps to the next one. Without this, events inside a child span would also be
            // added again as siblings.
            node.Children.Add(CreateStateNode(i, events, out i));
            endIndex = i;
        }

        // No closing event was found, so the span stays open past the present and the renderer
        // clips it at the window's end.
        node.ToTime = float.MaxValue;
        return node;
    }

    /// <summary>
    /// Top-level spans for one device, using the same out-index step as CreateStateNode. Only
    /// top-level nodes are filtered by the window. A kept node draws all its children, each clipped
    /// to the window. The whole history is rebuilt every frame, so the work grows with the number
    /// of events.
    /// </summary>
    private List<StateNode> CreateStateGraph(float timeFrom, float timeTo, List<BLEEvent> events)
    {
        List<StateNode> root = new List<StateNode>();
        
        for(int i = 0; i < events.Count; ++i)
        {
            StateNode node = CreateStateNode(i, events, out i);
            if(node.OverlapTimespan(timeFrom, timeTo))
            {
                root.Add(node);
            }
        }

        return root;
    }

    /// <summary>
    /// Labels sit 20 px above the graph. The right "T" marks now at the graph's right edge. The
    /// left label gives the window length as a negative offset, and the middle label gives the
    /// current unscaled time.
    /// </summary>
    private void RenderTimeInformation(float currentTime, float timeFrom, float timeTo, Rect destination)
    {
        GUI.color = FontColor;

        const float YSPACE = 20.0f;
        float yPosn = destination.yMin - YSPACE;
        Rect rightSideLabelRect = new Rect(destination.xMax - 5.0f, yPosn, 100, YSPACE);
        Rect leftSideLabelRect = new Rect(destination.xMin, yPosn, 100, YSPACE);
        
        GUI.Label(rightSideLabelRect, "T");

        float totalSeconds = timeTo - timeFrom;
        // The first field is minutes modulo 60. The last field is milliseconds, in three digits.
        string totalSecondsString = string.Format("T -{0:00}:{1:00}:{2:000}", (int)totalSeconds / 60 % 60, (int)totalSeconds % 60, (int)(totalSeconds * 1000.0f) % 1000);

        GUI.Label(leftSideLabelRect, totalSecondsString);
        
        Rect leftMidLabelRect = new Rect(destination.xMax - (destination.width * 0.5f) - 50.0f, yPosn, 100, YSPACE);
        // Minutes are not wrapped here. Example: 3725.25 s prints "T = 62:05:250".
        string currentSecondsString = string.Format("T = {0:00}:{1:00}:{2:000}", (int)currentTime / 60, (int)currentTime % 60, (int)(currentTime * 1000.0f) % 1000);

        GUI.Label(leftMidLabelRect, currentSecondsString);
    }

    /// <summary>
    /// One label per rail, using the same equal division and device order as VisualizeEvents, so
    /// each text sits on its own rail, inset 20 px from the left and 5 px from the top.
    /// </summary>
    private void RenderDeviceInformation(Rect destination)
    {
        GUI.color = FontColor;
        var orderedDeviceList = GetDeviceArray(deviceCache, devices.Values);
        if (orderedDeviceList != null)
        {
            float deviceHeight = destination.height / orderedDeviceList.Length;
            for (int i = 0; i < orderedDeviceList.Length; ++i)
            {
                BLEDevice device = orderedDeviceList[i].Device;
                float yPosn = destination.yMin + (deviceHeight * i) + 5.0f;
                Rect deviceRect = new Rect(destination.xMin + 20.0f, yPosn, destination.width, deviceHeight);
                string displayText = string.Format("{0} - {1}", device.Address, device.DeviceType.ToString());
                GUI.Label(deviceRect, displayText, deviceInfoStyle);
            }
        }
    }

    /// <summary>
    /// COLOR_WIDTH is the legend swatch size, and COLOR_SPACING is the border thickness between a
    /// rail's outer and inner rectangles.
    /// </summary>
    const float COLOR_WIDTH = 15.0f;
    const float COLOR_SPACING = 2.0f;
    /// <summary>
    /// A legend row just below the graph. Swatches are placed 150 px apart, with a 170 px step
    /// after "Failed Connecting" to leave room for its longer label. Swatches and labels share the
    /// same pixel coordinates.
    /// </summary>
    private void RenderColorMapping(Rect destination)
    {
        if (DetectedTexture == null)
        {
            RegenerateTextures();
        }

        GUI.color = FontColor;
        GL.PushMatrix();
        // Arguments are left, right, bottom and top, so y grows downward like GUI coordinates and
        // the textures line up with GUI.Label positions.
        GL.LoadPixelMatrix(0, Screen.width, Screen.height, 0);

        Rect renderColorRect = new Rect(destination.xMin, destination.yMax + 5.0f, COLOR_WIDTH, COLOR_WIDTH);
        Rect renderColorLabelRect = new Rect(destination.xMin + 25.0f, destination.yMax + 2.0f, 150, 30);

        Graphics.DrawTexture(renderColorRect, DetectedTexture);
        GUI.Label(renderColorLabelRect, "Detected");

        renderColorRect.x += 150.0f;
        renderColorLabelRect.x += 150.0f;
        Graphics.DrawTexture(renderColorRect, ConnectingTexture);
        GUI.Label(renderColorLabelRect, "Connecting");

        renderColorRect.x += 150.0f;
        renderColorLabelRect.x += 150.0f;
        Graphics.DrawTexture(renderColorRect, ConnectedTexture);
        GUI.Label(renderColorLabelRect, "Connected");

        renderColorRect.x += 150.0f;
        renderColorLabelRect.x += 150.0f;
        Graphics.DrawTexture(renderColorRect, DisconnectedTexture);
        GUI.Label(renderColorLabelRect, "Disconnected");

        renderColorRect.x += 150.0f;
        renderColorLabelRect.x += 150.0f;
        Graphics.DrawTexture(renderColorRect, FailedConnectTexture);
        GUI.Label(renderColorLabelRect, "Failed Connecting");

        renderColorRect.x += 170.0f;
        renderColorLabelRect.x += 170.0f;
        Graphics.DrawTexture(renderColorRect, DeviceDataTexture);
        GUI.Label(renderColorLabelRect, "Device Data");

        renderColorRect.x += 150.0f;
        renderColorLabelRect.x += 150.0f;
        Graphics.DrawTexture(renderColorRect, RemovedTexture);
        GUI.Label(renderColorLabelRect, "Removed");

        GL.PopMatrix();
    }

    /// <summary>
    /// For each device, draws a border (highlighted when selected), an inset background, state
    /// bars, four tick levels, markers for events inside the window and a current-time marker.
    /// Later draws paint over earlier ones, so ticks and markers stay visible on top of the bars.
    /// </summary>
    private void VisualizeEvents(float timeCurrent, float timeFrom, float timeTo, Rect destination)
    {
        if (TickTexture == null)
        {
            RegenerateTextures();
        }

        GL.PushMatrix();
        GL.LoadPixelMatrix(0, Screen.width, Screen.height, 0);

        int railCount = devices.Count;
        // With no devices this divides by zero, which in float gives infinity rather than an
        // error, and the loop below draws nothing.
        float railHeight = destination.height / railCount;
        float railWidth = destination.width;

        float deltaTimeSeconds = timeTo - timeFrom;

        // Enumerates in the same order as GetDeviceArray, so i matches selectedIndex and the label
        // rows.
        Dictionary<string, TrackedDevice>.Enumerator deviceIt = devices.GetEnumerator();
        for (int i = 0; deviceIt.MoveNext(); ++i)
        {
            TrackedDevice tracker = deviceIt.Current.Value;
            
            Rect outside = RenderRectangle(0, i * railHeight, railWidth, railHeight, (i == selectedIndex) ? SelectedBorderTexture : BorderTexture, destination);
            // Placed relative to the outer rectangle and inset by COLOR_SPACING on each side, so a
            // 2 px border shows around it.
            Rect inside = RenderRectangle(COLOR_SPACING, COLOR_SPACING, railWidth - (COLOR_SPACING * 2), railHeight - (COLOR_SPACING * 2), BackgroundTexture, outside);
            
            List<StateNode> stateList = CreateStateGraph(timeFrom, timeTo, tracker.Events);
            for(int j = 0; j < stateList.Count; ++j)
            {
                RenderStateGraph(stateList[j], timeFrom, timeTo, inside);
            }

            // Tick spacings are 0.1, 1, 10 and 30 seconds, with widening lines and the bolder
            // texture for the larger steps. Each level hides itself when its lines would be under
            // 10 px apart.
            RenderTimeTicks(timeFrom, 0.1f, deltaTimeSeconds, 1.0f, TickTexture, inside);
            RenderTimeTicks(timeFrom, 1.0f, deltaTimeSeconds, 2.0f, TickTexture, inside);
            RenderTimeTicks(timeFrom, 10.0f, deltaTimeSeconds, 2.0f, TickTextureBold, inside);
            RenderTimeTicks(timeFrom, 30.0f, deltaTimeSeconds, 3.0f, TickTextureBold, inside);
            
            for (int j = 0; j < tracker.Events.Count; ++j)
            {
                BLEEvent evt = tracker.Events[j];
                if (evt.Timestamp >= timeFrom && evt.Timestamp <= timeTo)
                {
                    RenderEventMarker(timeFrom, evt.Timestamp, deltaTimeSeconds, GetEventTexture(evt.Type), inside);
                }
            }

            // As called from OnRenderObject, timeCurrent equals timeTo, so this marker sits at the
            // right edge.
            RenderEventMarker(timeFrom, timeCurrent, deltaTimeSeconds, EventTexture, inside);
        }

        GL.PopMatrix();
    }

    void OnRenderObject()
    {
        // OnRenderObject runs once per rendering camera; limiting it to the main camera draws the
        // graph once per frame.
        if (Camera.current == Camera.main)
        {
            Rect destination = new Rect(NormalizedDestination.xMin * Screen.width, NormalizedDestination.yMin * Screen.height, NormalizedDestination.width * Screen.width, NormalizedDestination.height * Screen.height);

            // The window is the last `scale` seconds up to now.
            VisualizeEvents(Time.unscaledTime, Time.unscaledTime - (1.0f * scale), Time.unscaledTime, destination);
        }
    }
    
    void OnGUI()
    {
        // GUI.skin is only usable inside OnGUI, so the style is built on the first call.
        if (deviceInfoStyle == null)
        {
            RegenerateGUIStyles();
        }

        Rect destination = new Rect(NormalizedDestination.xMin * Screen.width, NormalizedDestination.yMin * Screen.height, NormalizedDestination.width * Screen.width, NormalizedDestination.height * Screen.height);

        // Uses the same window as OnRenderObject, so the labels match the drawn rails.
        RenderTimeInformation(Time.unscaledTime, Time.unscaledTime - (1.0f * scale), Time.unscaledTime, destination);
        RenderDeviceInformation(destination);
        RenderColorMapping(destination);
    }
}
