using System.Threading.Tasks;

namespace ObnoTec.Communication
{
    /// <summary>
    /// A device that connects synchronously and describes itself for the device list.
    /// </summary>
    public abstract class Device : BaseDevice
    {
        public bool IsConnectable { get; set; }

        /// <summary>
        /// Name of the icon shown beside the device.
        /// </summary>
        public string Icon { get; set; }

        public abstract string Description { get; }

        protected Device()
            : base(DeviceKind.SERIAL)
        {
        }

        public abstract IConnection Connect();

        public override Task<IConnection> ConnectAsync()
        {
            return Task.FromResult(Connect());
        }
    }
}
