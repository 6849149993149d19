namespace RenroFen
{
    /// <summary>
    /// A bluetooth device callback.
    /// </summary>
    /// <param name="device">Device</param>
    public delegate void BLEDeviceCallback(BLEDevice device);

    /// <summary>
    /// A bluetooth device data received callback.
    /// </summary>
    /// <param name="device">Device</param>
    /// <param name="dataType">Data type</param>
    /// <param name="sequence">Sequence</param>
    /// <param name="data">Data</param>
    public delegate void BLEDataReceivedCallback(BLEDevice device, DeviceDataType dataType, int sequence, byte[] data);

    /// <summary>
    /// A bluetooth response callback.
    /// </summary>
    /// <param name="approved">If approved</param>
    public delegate void BluetoothResponseCallback(bool approved);

    /// <summary>
    /// Device type enumeration.
    /// </summary>
    public enum BLEDeviceType
    {
        /// <summary>
        /// BLEAutoConnector.deviceTypes matches these values, and only RalvonexReader and
        /// RalvonexPen get their own label and sprite in BLEDeviceEntry.
        /// </summary>
        Unknown = 0,
        RalvonexReader = 1,
        RalvonexPen = 2,
        GolemArcanaPen = 3,
    }
}
