/*
 * Tests the Bluetooth LE side against simulated peripherals: name parsing, a connection carrying
 * bytes and text, the once-a-second limit on NAME, the refusal of incomplete peripherals, and the
 * scan. AddPeripheral builds a peripheral that advertises the Obnotec service, whose three
 * characteristics have chosen properties. Connect opens a device at an address. Dispose tears the
 * radio down after each test, and every peripheral goes with it.
 */
using InTheHand.Bluetooth;
using ObnoTec.Communication;
using ObnoTec.Communication.BluetoothLEExceptions;
using Stubs;
using System;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using static InTheHand.Bluetooth.GattCharacteristicProperties;

namespace ObnoTec.Tests
{
    public class BluetoothLETests : IDisposable
    {
        private const ulong Address = 0xC0FFEE000001;

        public void Dispose() => SimulatedRadio.TearDown();

        private static BluetoothDevice AddPeripheral(ulong address, GattCharacteristicProperties toCentral = Notify,
            GattCharacteristicProperties fromCentral = Write, GattCharacteristicProperties name = Read, bool withName = true)
        {
            // The defaults give a complete peripheral: notify towards the central, write from it,
            // and a readable name. A test spoils one property, or drops the name characteristic,
            // to get an incomplete one.
            var characteristics = new[]
            {
                new GattCharacteristic(BluetoothLEConstants.ObnotecCharacteristicSendToCentralUuid, toCentral),
                new GattCharacteristic(BluetoothLEConstants.ObnotecCharacteristicReceiveFromCentralUuid, fromCentral),
                new GattCharacteristic(BluetoothLEConstants.ObnotecCharacteristicNameUuid, name),
            };
            // Take(2) leaves out the name characteristic, which is last in the array.
            var service = new GattService(BluetoothLEConstants.ObnotecService, characteristics.Take(withName ? 3 : 2).ToArray());
            // Every peripheral advertises the service under the same name, whatever its address.
            return SimulatedRadio.AddLE(address, "Myo4Pro_v2.0-c0ffee", new[] { BluetoothLEConstants.ObnotecService }, service);
        }

        private static Task<IConnection> Connect(ulong address) => new BluetoothLEDevice("Myo4Pro-c0ffee", address, CancellationToken.None).ConnectAsync();

        [Fact]
        public void ParsesAdvertisedNames()
        {
            var device = new BluetoothLEDevice("Myo4Pro_v2.0-c0ffee", Address, CancellationToken.None);
            // c0ffee becomes C0FFEE and Myo4Pro becomes MyoPlus4Pro, just as the classic device
            // parses its names.
            Assert.Equal(("MyoPlus4Pro", "2.0", "C0FFEE", DeviceType.MyoPlus4Pro), (device.Name, device.Version, device.VmlId, device.DeviceType));
            Assert.Equal("MyoPlus4Pro_v2.0-C0FFEE", device.GetName());

            device.SetName("Sensor-12");
            // Sensor is no known type, so DeviceType is Unknown and DisplayName is the part before
            // the dash.
            Assert.Equal((DeviceType.Unknown, "Sensor"), (device.DeviceType, device.DisplayName));
            Assert.Throws<ArgumentNullException>(() => device.SetName(null));
        }

        [Fact]
        public async Task ConnectionCarriesBytesAndText()
        {
            var peripheral = AddPeripheral(Address);

            // A connection to a complete peripheral is a BluetoothLEReader, and the peripheral's
            // GATT server then shows a central connected.
            var reader = Assert.IsType<BluetoothLEReader>(await Connect(Address));
            Assert.True(peripheral.Gatt.IsConnected);

            await reader.WriteBytesAsync(Encoding.ASCII.GetBytes("xxhelloxx"), 2, 5);
            var buffer = new byte[9];
            // The write sends bytes 2 to 6 of the buffer, hello, and the read gets those 5 bytes
            // rather than the 8 asked for, placed from offset 1.
            Assert.Equal(5, await reader.ReadBytesAsync(buffer, 1, 8));
            Assert.Equal("hello", Encoding.ASCII.GetString(buffer, 1, 5));
            // With nothing left to read, a read times out.
            await Assert.ThrowsAsync<TimeoutException>(() => reader.ReadBytesAsync(buffer, 0, 1));

            await reader.WriteStringAsync("text");
            await reader.SyncAsync();
            // SyncAsync puts SYNC after the written text, so reading eight characters gives
            // textSYNC.
            Assert.Equal("textSYNC", await reader.ReadStringAsync(8));

            reader.Dispose();
            // Disconnecting after Dispose is given up to two seconds before the assert.
            TestHelpers.WaitFor(() => !peripheral.Gatt.IsConnected, 2000);
            Assert.False(peripheral.Gatt.IsConnected);
        }

        [Fact]
        public async Task NameIsSentAtMostOnceASecond()
        {
            AddPeripheral(Address);
            var reader = (BluetoothLEReader)await Connect(Address);

            await reader.NameAsync();
            await reader.NameAsync();
            Assert.Equal("NAME", await reader.ReadStringAsync(4));
            // The second NameAsync within a second sends nothing, so one NAME is read and the next
            // read times out.
            await Assert.ThrowsAsync<TimeoutException>(() => reader.ReadBytesAsync(new byte[1], 0, 1));

            Thread.Sleep(1100);
            await reader.NameAsync();
            // After 1.1 seconds, NAME is sent again.
            Assert.Equal("NAME", await reader.ReadStringAsync(4));
        }

        [Fact]
        public async Task ConnectRefusesIncompletePeripherals()
        {
            // With no peripheral at Address, creating the device fails.
            await Assert.ThrowsAsync<BluetoothLEDeviceCreationException>(() => Connect(Address));

            SimulatedRadio.AddLE(1, "Myo4Pro-1", new Guid[0], null);
            // A peripheral without a GATT service is refused with BluetoothLENoService.
            await Assert.ThrowsAsync<BluetoothLENoService>(() => Connect(1));

            // Addresses 2 to 5 each lack one thing: the name characteristic, notify on
            // send-to-central, write on receive-from-central, or read on the name.
            var incomplete = new[]
            {
                AddPeripheral(2, withName: false),
                AddPeripheral(3, toCentral: Read),
                AddPeripheral(4, fromCentral: Read),
                AddPeripheral(5, name: Notify),
            };
            for (ulong address = 2; address <= 5; address++)
                await Assert.ThrowsAsync<BluetoothLENoCharacteristic>(() => Connect(address));
            // A refused connect leaves no central connected to any of the four peripherals.
            Assert.All(incomplete, p => Assert.False(p.Gatt.IsConnected));
        }

        [Fact]
        public void ScanListsPeripheralsThatAdvertiseTheService()
        {
            // With no radio and before Initialize, starting or stopping the scan throws and
            // Bluetooth is unavailable.
            Assert.Throws<InvalidOperationException>(() => BluetoothLEScan.StartScan());
            Assert.Throws<InvalidOperationException>(() => BluetoothLEScan.StopScan());
            Assert.False(BluetoothLEScan.IsBluetoothAvailable);

            AddPeripheral(Address);
            // The Speaker advertises another service, so it is never listed.
            SimulatedRadio.AddLE(1, "Speaker", new[] { Guid.NewGuid() }, null);
            // The first lookup fails; the scan goes on with the next advertisement.
            SimulatedRadio.FailNextLookup();
            BluetoothLEScan.Initialize();
            BluetoothLEScan.StartScan();
            // Advertisements come every 500 ms, so after the failed first lookup a later one lists
            // the peripheral.
            TestHelpers.WaitFor(() => BluetoothLEScan.Devices.Any(), 5000);
            BluetoothLEScan.StopScan();

            // Only the Obnotec peripheral is listed, with its advertised name.
            Assert.Equal(new[] { (Address, "Myo4Pro_v2.0-c0ffee") }, BluetoothLEScan.Devices);

            // The list is read while the scan adds and updates entries.
            for (ulong address = 2; address <= 9; address++)
                AddPeripheral(address);
            BluetoothLEScan.StartScan();
            var watch = Stopwatch.StartNew();
            // The list is enumerated nonstop for two seconds while advertisements arrive, so an
            // exception from a changing collection would fail the test.
            while (watch.ElapsedMilliseconds < 2000)
                BluetoothLEScan.Devices.Count();
            BluetoothLEScan.StopScan();
            // Address plus addresses 2 to 9 give nine entries, each address listed once despite
            // repeated advertisements.
            Assert.Equal(9, BluetoothLEScan.Devices.Count());
        }
    }
}
