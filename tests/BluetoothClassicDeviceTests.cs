/*
 * Tests the classic Bluetooth device in two ways. It parses advertised names, and it connects to
 * the simulated radio with the right PIN, a wrong one, an abort, and an address where no
 * peripheral answers. A test that needs the radio sets it up itself, and Dispose tears the radio
 * down after every test, so no peripheral carries over.
 */
using InTheHand.Net.Bluetooth;
using ObnoTec.Communication;
using ObnoTec.Communication.Exceptions;
using Stubs;
using System;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace ObnoTec.Tests
{
    public class BluetoothClassicDeviceTests : IDisposable
    {
        private const ulong Address = 0x001122334455;

        public void Dispose() => SimulatedRadio.TearDown();

        [Fact]
        public void ParsesAdvertisedNames()
        {
            var device = new BluetoothClassicDevice("Myo2Pro_v1.3-ab12", Address);
            // Myo2Pro maps to MyoPlus2Pro, the part after _v is the version, and the part after
            // the dash is the id, upper-cased; GetName rebuilds the name from these parts.
            Assert.Equal(("MyoPlus2Pro", "1.3", "AB12", DeviceType.MyoPlus2Pro), (device.Name, device.Version, device.VmlId, device.DeviceType));
            Assert.Equal("Myo Plus 2 Pro", device.DisplayName);
            Assert.Equal("MyoPlus2Pro_v1.3-AB12", device.GetName());

            device.SetName("MyoPro");
            // When the name has no version or id, Version stays null while VmlId becomes empty.
            Assert.Equal(("MyoPlus1Pro", null, "", DeviceType.MyoPlus1Pro), (device.Name, device.Version, device.VmlId, device.DeviceType));

            device.SetName("00:11:22:33:44:55");
            // An address-shaped name gives an empty name and no device type, and an empty name is
            // refused outright.
            Assert.Equal(("", null, "", DeviceType.Unknown), (device.Name, device.Version, device.VmlId, device.DeviceType));
            Assert.Throws<ArgumentNullException>(() => device.SetName(""));
        }

        [Fact]
        public async Task ConnectsWithPinAndCarriesBytes()
        {
            SimulatedRadio.AddClassic(Address, "Myo2Pro-AB12", DeviceClass.Medical, "4711");
            // Retries and Reason start set, so the last assert shows that a successful connect
            // clears them.
            var device = new BluetoothClassicDevice("Myo2Pro-AB12", Address) { Pin = "4711", Retries = 3, Reason = "Timeout" };

            using (var connection = await device.ConnectAsync())
            {
                await connection.WriteBytesAsync(Encoding.ASCII.GetBytes("hello"), 0, 5);
                Assert.Equal("hello", Encoding.ASCII.GetString(await TestHelpers.ReadAsync(connection, 5)));
            }
            Assert.Equal((0, null, ""), (device.Retries, device.Reason, device.ConnectionStatus));
        }

        [Fact]
        public async Task WrongPinAsksForPinUntilRightOrAborted()
        {
            SimulatedRadio.AddClassic(Address, "Myo2Pro-AB12", DeviceClass.Medical, "4711");
            var device = new BluetoothClassicDevice("Myo2Pro-AB12", Address) { Pin = "0000" };

            var connecting = device.ConnectAsync();
            Assert.True(TestHelpers.WaitFor(() => device.IsPinRequired));
            // A wrong PIN doesn't fail the connect: it waits with IsPinRequired set until Pin is
            // changed to 4711, then completes.
            Assert.False(connecting.IsCompleted);
            device.Pin = "4711";
            (await connecting).Dispose();

            device.Pin = "0000";
            connecting = device.ConnectAsync();
            Assert.True(TestHelpers.WaitFor(() => device.ConnectionStatus == "SendingPinCode"));
            device.Aborted = true;
            // Setting Aborted while the PIN is being sent ends the second attempt with
            // BluetoothAbortedException.
            await Assert.ThrowsAsync<BluetoothAbortedException>(() => connecting);
        }

        [Fact]
        public async Task UnreachableAddressCountsRetriesAndReason()
        {
            SimulatedRadio.SetUp();
            var device = new BluetoothClassicDevice("Myo2Pro-AB12", Address) { Pin = "4711" };

            // The radio is up but no peripheral sits at Address, so the connect times out.
            var error = await Assert.ThrowsAsync<SocketException>(() => device.ConnectAsync());
            Assert.Equal(SocketError.TimedOut, error.SocketErrorCode);
            Assert.Equal((1, "Timeout"), (device.Retries, device.Reason));

            await Assert.ThrowsAsync<SocketException>(() => device.ConnectAsync());
            // Each failure adds one retry and keeps Timeout as the reason, so after two failures
            // the status reads [Timeout] - [Reconnecting] (2).
            Assert.Equal("[Timeout] - [Reconnecting] (2)", device.ConnectionStatus);

            device.Reset();
            // Reset clears both the retry count and the reason.
            Assert.Equal((0, null), (device.Retries, device.Reason));
        }
    }
}
