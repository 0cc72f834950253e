/*
 * Serial-port device named by its port, marked not connectable and PIN-free, whose Connect opens
 * the port with 2 s read and 1 s write timeouts and wraps it in a ComportReader.
 */
using System;
using System.IO.Ports;
using System.Threading;

namespace ObnoTec.Communication
{
    public class ComportDevice_ : Device
    {
        public static readonly TimeSpan ReadTimeout = TimeSpan.FromSeconds(2.0);
        public static readonly TimeSpan WriteTimeout = TimeSpan.FromSeconds(1.0);
        /// <summary>
        /// Static, so changing it affects every later Connect.
        /// </summary>
        public static int BaudRate = 9600;
        public string Comport { get; private set; }
        /// <summary>
        /// Shows the port name, e.g. "[Port]: COM3" for port COM3.
        /// </summary>
        public override string Description => $"[Port]: {Comport}";

        public ComportDevice_(string comport) : base()
        {
            IsConnectable = false;
            Comport = comport;
            IsPinRequired = false;
            Icon = "usbIcon";
        }

        public override IConnection Connect()
        {
            var port = new SerialPort(Comport, BaudRate)
            {
                ReadTimeout = (int)ReadTimeout.TotalMilliseconds,
                WriteTimeout = (int)WriteTimeout.TotalMilliseconds
            };

            port.Open();

            return new ComportReader(port, CancellationToken.None);
        }
    }
}
