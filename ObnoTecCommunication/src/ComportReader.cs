using System.IO.Ports;
using System.Threading;
using System.Threading.Tasks;

namespace ObnoTec.Communication
{
    /// <summary>
    /// Connection over an open serial port. It owns the port and closes it on Dispose.
    /// </summary>
    public class ComportReader : BaseReader
    {
        private readonly SerialPort port;
        private readonly CancellationToken token;

        public ComportReader(SerialPort port, CancellationToken token)
        {
            this.port = port;
            this.token = token;
        }

        public override Task WriteBytesAsync(byte[] buffer, int offset, int count)
        {
            return port.BaseStream.WriteAsync(buffer, offset, count, token);
        }

        /// <summary>
        /// Throws TimeoutException when nothing arrives within the port's ReadTimeout.
        /// </summary>
        public override Task<int> ReadBytesAsync(byte[] buffer, int offset, int count)
        {
            return port.BaseStream.ReadAsync(buffer, offset, count, token);
        }

        protected override void Dispose(bool disposing)
        {
            port.Close();
        }
    }
}
