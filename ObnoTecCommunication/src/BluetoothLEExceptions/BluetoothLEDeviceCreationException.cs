using System;

namespace ObnoTec.Communication.BluetoothLEExceptions
{
    /// <summary>
    /// The Windows or GATT device of a Bluetooth LE address could not be created.
    /// </summary>
    public class BluetoothLEDeviceCreationException : Exception
    {
        public BluetoothLEDeviceCreationException(string message)
            : base(message)
        {
        }
    }
}
