using System;

namespace ObnoTec.Communication.BluetoothLEExceptions
{
    /// <summary>
    /// The Bluetooth LE device does not offer the service.
    /// </summary>
    public class BluetoothLENoService : Exception
    {
        public BluetoothLENoService(string message)
            : base(message)
        {
        }
    }
}
