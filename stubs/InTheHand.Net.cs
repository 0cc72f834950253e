// Stand-in for InTheHand's Bluetooth library (not served for net48): the addresses and end points
// that the project calls.
using System;
using System.Linq;

namespace InTheHand.Net
{
    public sealed class BluetoothAddress
    {
        private readonly ulong address;

        public BluetoothAddress(ulong address)
        {
            this.address = address;
        }

        public ulong ToUInt64() => address;

        /// <summary>
        /// "C": the six bytes in hex, most significant first, separated by colons.
        /// </summary>
        public string ToString(string format)
        {
            if (format != "C") throw new FormatException(format);
            return string.Join(":", Enumerable.Range(0, 6).Select(i => ((address >> (8 * (5 - i))) & 0xFF).ToString("X2")));
        }
    }

    public sealed class BluetoothEndPoint
    {
        public BluetoothAddress Address { get; }

        public Guid Service { get; }

        public BluetoothEndPoint(BluetoothAddress address, Guid service)
        {
            Address = address;
            Service = service;
        }
    }
}
