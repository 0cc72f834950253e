using System;
using System.ServiceModel;

namespace ObnoTec.Communication
{
    /// <summary>
    /// The Bluetooth helper service, a separate program with the rights to enable and disable
    /// devices, reached over a named pipe.
    /// </summary>
    [ServiceContract]
    public interface IBluetoothHelperService
    {
        [OperationContract]
        void SetDeviceEnabled(Guid classGuid, string instanceId, bool enable);
    }
}
