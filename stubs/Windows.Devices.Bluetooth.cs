// Stand-in for Windows' Bluetooth API (no Windows SDK contracts for net48 here): the adapter and
// the LE devices, answered by the simulated radio of SimulatedRadio.cs.
using Stubs;
using System;
using System.Linq;
using Windows.Foundation;

namespace Windows.Devices.Bluetooth
{
    public sealed class BluetoothAdapter
    {
        public bool IsLowEnergySupported => true;

        /// <summary>
        /// The machine's adapter; null when no radio is set up.
        /// </summary>
        public static IAsyncOperation<BluetoothAdapter> GetDefaultAsync()
        {
            return new AsyncOperation<BluetoothAdapter>(SimulatedRadio.IsUp ? new BluetoothAdapter() : null);
        }
    }

    public sealed class BluetoothLEDevice : IDisposable
    {
        public string DeviceId { get; }

        public string Name { get; }

        public ulong BluetoothAddress { get; }

        private BluetoothLEDevice(ulong address, string name)
        {
            BluetoothAddress = address;
            Name = name;
            DeviceId = SimulatedRadio.LEDeviceId(address);
        }

        /// <summary>
        /// The LE peripheral in range with that address; null when there is none.
        /// </summary>
        public static IAsyncOperation<BluetoothLEDevice> FromBluetoothAddressAsync(ulong bluetoothAddress)
        {
            if (SimulatedRadio.LookupFails()) throw new InvalidOperationException("The Bluetooth adapter is not available.");
            var device = SimulatedRadio.LEPeripherals.Where(p => p.Address == bluetoothAddress)
                .Select(p => new BluetoothLEDevice(p.Address, p.Name)).FirstOrDefault();
            return new AsyncOperation<BluetoothLEDevice>(device);
        }

        public void Dispose()
        {
        }
    }
}
