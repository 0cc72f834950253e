using System;
using System.Management;

namespace ObnoTec.Communication
{
    /// <summary>
    /// A Plug and Play device as WMI's Win32_PnPEntity describes it.
    /// </summary>
    public class UsbBluetoothDevice
    {
        /// <summary>
        /// Windows' device-setup class of Bluetooth adapters.
        /// </summary>
        public static readonly Guid BluetoothClassGuid = new Guid("e0cbf06c-cd8b-4647-bb8a-263b43f0f974");

        /// <summary>
        /// USB vendor and product id of the dongle shipped with the devices.
        /// </summary>
        public const string OurStickUsbId = "VID_0A12&PID_0001";

        public string DeviceID { get; }

        public Guid ClassGuid { get; }

        /// <summary>
        /// Device manager's problem code: 0 working, 10 cannot start, 22 disabled.
        /// </summary>
        public uint ConfigManagerErrorCode { get; }

        public bool IsBluetooth => ClassGuid == BluetoothClassGuid;

        public bool IsOurStick => DeviceID.IndexOf(OurStickUsbId, StringComparison.OrdinalIgnoreCase) >= 0;

        public UsbBluetoothDevice(ManagementBaseObject device)
        {
            DeviceID = (string)device["DeviceID"];
            ClassGuid = Guid.TryParse(device["ClassGuid"] as string, out var classGuid) ? classGuid : Guid.Empty;
            ConfigManagerErrorCode = Convert.ToUInt32(device["ConfigManagerErrorCode"]);
        }
    }
}
