namespace RenroFen
{
    /// <summary>
    /// Device data type enumeration.
    /// </summary>
    public enum DeviceDataType
    {
        /// <summary>
        /// These values arrive as the dataType argument of BLEDataReceivedCallback.
        /// </summary>
        Unknown = 0,
        NFCv1 = 1,
        NFCv2 = 2,
        RalvonexPen = 3,
        GolemArcana = 4,
        PenCoordinates = 5,
    }


    /// <summary>
    /// Device shutdown type enumeration.
    /// </summary>
    public enum DeviceShutdownType
    {
        Unknown = 0,
        User = 1,
        Timeout = 2,
        Battery = 3,
        Charging = 4,
        ModeChange = 5,
    }
}
