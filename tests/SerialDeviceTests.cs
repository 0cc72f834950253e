/*
 * Runs both serial device classes over a PtyPair, checking that bytes cross in each direction,
 * that a device connects again once its first connection is disposed, and that a missing port
 * throws an IOException.
 */
using ObnoTec.Communication;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace ObnoTec.Tests
{
    public class SerialDeviceTests
    {
        private static async Task AssertCarriesBothWays(IConnection connection, PtyPair pair)
        {
            // Offset 1 and count 5 send only the middle of the buffer, so the x markers must not
            // reach the other end.
            await connection.WriteBytesAsync(Encoding.ASCII.GetBytes("xhellox"), 1, 5);
            Assert.Equal("hello", Encoding.ASCII.GetString(pair.ReadOther(5)));

            pair.Other.Write("world");
            Assert.Equal("world", Encoding.ASCII.GetString(await TestHelpers.ReadAsync(connection, 5)));
        }

        [Fact]
        public async Task ComportDeviceConnectsAndReopens()
        {
            using (var pair = new PtyPair())
            {
                var device = new ComportDevice(pair.Path, false);
                using (var connection = await device.ConnectAsync())
                    await AssertCarriesBothWays(connection, pair);
                // This second connect only works if disposing the first connection freed the port.
                using (var connection = await device.ConnectAsync())
                    await AssertCarriesBothWays(connection, pair);
            }
        }

        [Fact]
        public async Task OlderComportDeviceConnects()
        {
            using (var pair = new PtyPair())
            {
                var device = new ComportDevice_(pair.Path);

                Assert.Equal($"[Port]: {pair.Path}", device.Description);
                using (var connection = device.Connect())
                    await AssertCarriesBothWays(connection, pair);
            }
        }

        [Fact]
        public async Task MissingPortFails()
        {
            // ThrowsAnyAsync also accepts exceptions derived from IOException.
            await Assert.ThrowsAnyAsync<IOException>(() => new ComportDevice(Path.Combine(Path.GetTempPath(), "no-such-port"), false).ConnectAsync());
        }
    }
}
