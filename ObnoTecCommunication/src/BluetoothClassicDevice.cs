/*
 * Represents a classic Bluetooth device identified by its 64-bit address, handing name parsing and
 * connecting to BluetoothClassicDeviceHelper.
 */
using InTheHand.Net;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace ObnoTec.Communication
{
    public class BluetoothClassicDevice : BaseBluetoothDevice
    {
        /// <summary>
        /// Passed to every connection attempt, so cancelling it stops the pin-loop and back-off
        /// delays of a running connect.
        /// </summary>
        private readonly CancellationToken token;
        private readonly BluetoothAddress address;

        public override ulong Address => address.ToUInt64();

        public BluetoothClassicDevice(string name, ulong address, CancellationToken token = default)
        {
            this.token = token;
            this.address = new BluetoothAddress(address);
            // Parsing fills VmlId, Name, Version and DeviceType; a null or empty name throws
            // ArgumentNullException from the helper.
            SetName(name);
        }

        public override void SetName(string name)
        {
            var result = BluetoothClassicDeviceHelper.ParseName(address, name);
            VmlId = result.VmlId;
            Name = result.Name;
            Version = result.Version;
            DeviceType = result.DeviceType;
        }

        public override Task<IConnection> ConnectAsync()
        {
            return BluetoothClassicDeviceHelper.ConnectAsync(this, address, token);
        }

        /// <summary>
        /// Rebuilds the advertised form, e.g. Name "Foo", Version "2", VmlId "AB" gives
        /// "Foo_v2-AB", and without a version "Foo-AB"; since parsing may rename through
        /// SecondNames, the result can differ from the original string.
        /// </summary>
        public override string GetName()
        {
            if (HasName)
            {
                if (string.IsNullOrEmpty(Version))
                {
                    return $"{Name}-{VmlId}";
                }
                else
                {
                    return $"{Name}_v{Version}-{VmlId}";
                }
            }
            return Name;
        }

        public override void Reset()
        {
            Retries = 0;
            Reason = null;
        }
    }
}
