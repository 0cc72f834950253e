using System;

namespace ObnoTec.Communication.Exceptions
{
    /// <summary>
    /// A pending Bluetooth connection was aborted by the user.
    /// </summary>
    public class BluetoothAbortedException : Exception
    {
    }
}
