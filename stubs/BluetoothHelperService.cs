// Stand-in for the Bluetooth helper service, the separate program that enables and disables
// Bluetooth adapters on the program's behalf. It listens on the pipe that BluetoothClassicUtility
// calls and changes the adapter in the Plug and Play table of PnPEntities.cs.
using System;

namespace Stubs
{
    public sealed class BluetoothHelperService
    {
        public const string PipeUri = "net.pipe://localhost/Verity.BluetoothHelperServicePipe";

        public static void Start() => NamedPipes.Listen(PipeUri, new BluetoothHelperService());

        public static void Stop() => NamedPipes.Close(PipeUri);

        /// <summary>
        /// Sets the device working (code 0) or disabled (code 22).
        /// </summary>
        public void SetDeviceEnabled(Guid classGuid, string instanceId, bool enable)
        {
            PnPEntities.SetErrorCode(instanceId, enable ? 0u : 22u);
        }
    }
}
