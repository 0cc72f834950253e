// Stand-in for InTheHand's Bluetooth library (not served for net48): the RFCOMM client. It
// connects over loopback TCP to the classic peripheral of SimulatedRadio.cs that has the address.
using InTheHand.Net.Bluetooth;
using Stubs;
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace InTheHand.Net.Sockets
{
    public sealed class BluetoothClient : IDisposable
    {
        public Socket Client { get; } = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

        /// <summary>
        /// Throws SocketException (TimedOut), as for a device out of range, where no peripheral
        /// with that address offers the service.
        /// </summary>
        public void Connect(BluetoothEndPoint remoteEP)
        {
            var peripheral = SimulatedRadio.Classics.FirstOrDefault(p => p.Address == remoteEP.Address.ToUInt64());
            if (peripheral.Port == 0 || remoteEP.Service != BluetoothService.SerialPort)
                throw new SocketException((int)SocketError.TimedOut);
            Client.Connect(IPAddress.Loopback, peripheral.Port);
        }

        public NetworkStream GetStream() => new NetworkStream(Client, true);

        /// <summary>
        /// An inquiry: takes SimulatedRadio.InquiryLength, then lists the classic peripherals.
        /// </summary>
        public BluetoothDeviceInfo[] DiscoverDevices()
        {
            if (!SimulatedRadio.IsUp) throw new PlatformNotSupportedException("No Bluetooth radio.");
            Thread.Sleep(SimulatedRadio.InquiryLength);
            return SimulatedRadio.Classics
                .Select(p => new BluetoothDeviceInfo(p.Name, new BluetoothAddress(p.Address), new ClassOfDevice(p.DeviceClass)))
                .ToArray();
        }

        public void Dispose() => Client.Dispose();
    }

    public sealed class BluetoothDeviceInfo
    {
        public string DeviceName { get; }

        public BluetoothAddress DeviceAddress { get; }

        public ClassOfDevice ClassOfDevice { get; }

        public BluetoothDeviceInfo(string deviceName, BluetoothAddress deviceAddress, ClassOfDevice classOfDevice)
        {
            DeviceName = deviceName;
            DeviceAddress = deviceAddress;
            ClassOfDevice = classOfDevice;
        }
    }
}
