// Stand-in for InTheHand's Bluetooth library (not served for net48): the radio, pairing and the
// class of device, answered by the simulated radio of SimulatedRadio.cs.
using Stubs;
using System;
using System.Linq;

namespace InTheHand.Net.Bluetooth
{
    public sealed class BluetoothRadio
    {
        /// <summary>
        /// The machine's radio; null when none is set up.
        /// </summary>
        public static BluetoothRadio Default => SimulatedRadio.IsUp ? new BluetoothRadio() : null;
    }

    public static class BluetoothSecurity
    {
        /// <summary>
        /// True when a classic peripheral with that address is in range.
        /// </summary>
        public static bool PairRequest(BluetoothAddress device, string pin)
        {
            return SimulatedRadio.Classics.Any(p => p.Address == device.ToUInt64());
        }
    }

    public static class BluetoothService
    {
        public static readonly Guid SerialPort = new Guid("00001101-0000-1000-8000-00805f9b34fb");
    }

    public enum DeviceClass
    {
        Medical = 0x0900
    }

    public sealed class ClassOfDevice
    {
        public DeviceClass Device { get; }

        public ClassOfDevice(DeviceClass device)
        {
            Device = device;
        }
    }
}
