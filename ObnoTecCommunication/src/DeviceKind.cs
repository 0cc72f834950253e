namespace ObnoTec.Communication
{
    /// <summary>
    /// How a device is reached.
    /// </summary>
    public enum DeviceKind
    {
        Bluetooth,
        SERIAL
    }
}
