// Stand-in for a Bluetooth Classic device: it listens on a loopback port, answers the PIN
// protocol of BluetoothClassicReader ("PIN" and the PIN, "PING": "OK" or "NO") and sends back
// whatever else it gets.
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace Stubs
{
    public sealed class ClassicPeripheral : IDisposable
    {
        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);

        public string Pin { get; set; }

        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        internal ClassicPeripheral(string pin)
        {
            Pin = pin;
            listener.Start();
            _ = AcceptAsync();
        }

        private async Task AcceptAsync()
        {
            while (true)
            {
                TcpClient client;
                try { client = await listener.AcceptTcpClientAsync().ConfigureAwait(false); }
                catch (Exception) { return; }
                _ = ServeAsync(client);
            }
        }

        private async Task ServeAsync(TcpClient client)
        {
            using (client)
            {
                var stream = client.GetStream();
                var buffer = new byte[4096];
                bool accepted = false;
                try
                {
                    int read;
                    while ((read = await stream.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false)) > 0)
                    {
                        var text = Encoding.ASCII.GetString(buffer, 0, read);
                        var answer = buffer.Take(read).ToArray();
                        if (text == "PING")
                            answer = Encoding.ASCII.GetBytes(accepted ? "OK" : "NO");
                        else if (text.StartsWith("PIN"))
                            answer = Encoding.ASCII.GetBytes((accepted = text.Substring(3) == Pin) ? "OK" : "NO");
                        await stream.WriteAsync(answer, 0, answer.Length).ConfigureAwait(false);
                    }
                }
                catch (Exception)
                {
                    // The central went away.
                }
            }
        }

        public void Dispose() => listener.Stop();
    }
}
