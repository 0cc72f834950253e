// Stand-in for InTheHand's Bluetooth LE library (not served for net48): a simulated LE
// peripheral's GATT server. What the central writes to a writable characteristic comes back as a
// notification on each characteristic whose notifications are on.
using Stubs;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace InTheHand.Bluetooth
{
    [Flags]
    public enum GattCharacteristicProperties
    {
        Read = 2,
        Write = 8,
        Notify = 16
    }

    public sealed class BluetoothDevice
    {
        public RemoteGattServer Gatt { get; }

        internal BluetoothDevice(GattService service)
        {
            Gatt = new RemoteGattServer(service);
        }

        /// <summary>
        /// The LE peripheral in range with that Windows device id; null when there is none.
        /// </summary>
        public static Task<BluetoothDevice> FromIdAsync(string bluetoothDeviceId)
        {
            return Task.FromResult(SimulatedRadio.LEPeripherals
                .Where(p => SimulatedRadio.LEDeviceId(p.Address) == bluetoothDeviceId).Select(p => p.Device).FirstOrDefault());
        }
    }

    public sealed class RemoteGattServer
    {
        private readonly GattService service;

        public bool AutoConnect { get; set; } = true;

        public bool IsConnected { get; private set; }

        internal RemoteGattServer(GattService service)
        {
            this.service = service;
        }

        /// <summary>
        /// In this stub, connecting only sets IsConnected and always completes at once, whereas the
        /// library opens a GATT connection to the peripheral, which takes time and can fail.
        /// </summary>
        public Task ConnectAsync()
        {
            IsConnected = true;
            return Task.CompletedTask;
        }

        public void Disconnect() => IsConnected = false;

        /// <summary>
        /// The service with that id; null when the peripheral has none, or is not connected.
        /// </summary>
        public Task<GattService> GetPrimaryServiceAsync(Guid service)
        {
            return Task.FromResult(IsConnected && this.service?.Uuid == service ? this.service : null);
        }
    }

    public sealed class GattService
    {
        private readonly GattCharacteristic[] characteristics;

        public Guid Uuid { get; }

        public GattService(Guid uuid, params GattCharacteristic[] characteristics)
        {
            Uuid = uuid;
            this.characteristics = characteristics;
            foreach (var characteristic in characteristics)
                characteristic.Service = this;
        }

        public Task<GattCharacteristic> GetCharacteristicAsync(Guid characteristic)
        {
            return Task.FromResult(characteristics.FirstOrDefault(c => c.Uuid == characteristic));
        }

        internal void Notify(byte[] value)
        {
            foreach (var characteristic in characteristics)
                characteristic.Notify(value);
        }
    }

    public sealed class GattCharacteristic
    {
        private bool notifying;

        public Guid Uuid { get; }

        public GattCharacteristicProperties Properties { get; }

        internal GattService Service { get; set; }

        public event EventHandler<GattCharacteristicValueChangedEventArgs> CharacteristicValueChanged;

        public GattCharacteristic(Guid uuid, GattCharacteristicProperties properties)
        {
            Uuid = uuid;
            Properties = properties;
        }

        public Task StartNotificationsAsync()
        {
            if (!Properties.HasFlag(GattCharacteristicProperties.Notify)) throw new InvalidOperationException("Characteristic does not notify.");
            notifying = true;
            return Task.CompletedTask;
        }

        public Task StopNotificationsAsync()
        {
            notifying = false;
            return Task.CompletedTask;
        }

        public Task WriteValueWithoutResponseAsync(byte[] value)
        {
            if (!Properties.HasFlag(GattCharacteristicProperties.Write)) throw new InvalidOperationException("Characteristic is not writable.");
            Service.Notify(value);
            return Task.CompletedTask;
        }

        internal void Notify(byte[] value)
        {
            if (notifying) CharacteristicValueChanged?.Invoke(this, new GattCharacteristicValueChangedEventArgs(value));
        }
    }

    public sealed class GattCharacteristicValueChangedEventArgs : EventArgs
    {
        public byte[] Value { get; }

        internal GattCharacteristicValueChangedEventArgs(byte[] value)
        {
            Value = value;
        }
    }
}
