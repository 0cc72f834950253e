namespace ObnoTec.Communication
{
    /// <summary>
    /// The parts of an advertised Bluetooth name.
    /// </summary>
    public class BluetoothDeviceIdNameType
    {
        public string Name { get; set; }

        public string Version { get; set; }

        public string VmlId { get; set; }

        public DeviceType DeviceType { get; set; }
    }
}
