/*
 * Describes a serial port by its name and opens it on request, wrapping the open port in a
 * ComportReader with a 2 s read and a 1 s write timeout.
 */
using System;
using System.IO.Ports;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;

namespace ObnoTec.Communication
{
    public class ComportDevice : BaseDevice
    {
        private bool _isInUse;
        public static readonly TimeSpan ReadTimeout = TimeSpan.FromSeconds(2.0);
        public static readonly TimeSpan WriteTimeout = TimeSpan.FromSeconds(1.0);
        /// <summary>
        /// Static and read at each connect, so a change affects only later connections of every
        /// device.
        /// </summary>
        public static int BaudRate = 9600;

        public bool IsInUse
        {
            get => _isInUse;
            set
            {
                // Raises a change notification only when the value actually changes.
                if (_isInUse != value)
                {
                    _isInUse = value;
                    NotifyChange(() => IsInUse);
                }
            }
        }

        public bool IsBluetooth { get; private set; }

        public ComportDevice(string name, bool isBluetooth) : base(DeviceKind.SERIAL)
        {
            Name = name;
            IsBluetooth = isBluetooth;
        }

        public override Task<IConnection> ConnectAsync()
        {
            var port = new SerialPort(Name, BaudRate)
            {
                ReadTimeout = (int)ReadTimeout.TotalMilliseconds,
                WriteTimeout = (int)WriteTimeout.TotalMilliseconds
            };

            // Open runs synchronously, so a missing or busy port throws from ConnectAsync itself,
            // not from the returned task.
            port.Open();

            return Task.FromResult<IConnection>(new ComportReader(port, CancellationToken.None));
        }
    }
}
