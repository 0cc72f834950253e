using InTheHand.Net.Sockets;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ObnoTec.Communication
{
    /// <summary>
    /// Connection over a Bluetooth Classic serial-port socket. It owns the client and closes it on
    /// Dispose. The device takes "PIN" and the PIN, and answers "OK" or "NO"; it answers "PING"
    /// the same way, "OK" once a PIN was accepted.
    /// </summary>
    public class BluetoothClassicReader : BaseReader
    {
        private readonly BluetoothClient client;
        private readonly NetworkStream stream;
        private readonly CancellationToken token;

        public BluetoothClassicReader(BluetoothClient client, CancellationToken token)
        {
            this.client = client;
            this.token = token;
            stream = client.GetStream();
        }

        public override Task WriteBytesAsync(byte[] buffer, int offset, int count)
        {
            return stream.WriteAsync(buffer, offset, count, token);
        }

        /// <summary>
        /// Throws IOException when nothing arrives within the client's receive timeout.
        /// </summary>
        public override Task<int> ReadBytesAsync(byte[] buffer, int offset, int count)
        {
            return Task.Run(() => stream.Read(buffer, offset, count), token);
        }

        /// <summary>
        /// Sends the PIN; true when the device accepts it.
        /// </summary>
        public async Task<bool> InitializeWithPinAsync(string pin)
        {
            await WriteStringAsync("PIN" + pin).ConfigureAwait(false);
            return await IsPinAcceptedAsync().ConfigureAwait(false);
        }

        public override Task PingAsync()
        {
            return WriteStringAsync("PING");
        }

        /// <summary>
        /// Reads the answer to the last PIN or PING: true on "OK", false on "NO" or on no answer
        /// within the receive timeout.
        /// </summary>
        public async Task<bool> IsPinAcceptedAsync()
        {
            var answer = new byte[2];
            try
            {
                for (int read = 0; read < answer.Length;)
                {
                    int count = await ReadBytesAsync(answer, read, answer.Length - read).ConfigureAwait(false);
                    if (count == 0) return false;
                    read += count;
                }
            }
            catch (IOException)
            {
                return false;
            }
            return Encoding.ASCII.GetString(answer) == "OK";
        }

        private Task WriteStringAsync(string text)
        {
            var buffer = Encoding.ASCII.GetBytes(text);
            return WriteBytesAsync(buffer, 0, buffer.Length);
        }

        protected override void Dispose(bool disposing)
        {
            client.Dispose();
        }
    }
}
