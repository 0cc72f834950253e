using System;

namespace ObnoTec.Communication.BluetoothLEExceptions
{
    /// <summary>
    /// The Bluetooth LE service lacks a characteristic, or one of its properties.
    /// </summary>
    public class BluetoothLENoCharacteristic : Exception
    {
        public BluetoothLENoCharacteristic(string message)
            : base(message)
        {
        }
    }
}
