// Stand-in for Windows' Bluetooth LE advertisement watcher (no Windows SDK contracts for net48
// here): once started, it hears each LE peripheral of SimulatedRadio.cs that advertises the
// filter's services, every AdvertisingInterval.
using Stubs;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Windows.Foundation;

namespace Windows.Devices.Bluetooth.Advertisement
{
    [Flags]
    public enum BluetoothLEAdvertisementFlags : uint
    {
        GeneralDiscoverableMode = 2,
        ClassicNotSupported = 4
    }

    public sealed class BluetoothLEAdvertisement
    {
        public BluetoothLEAdvertisementFlags? Flags { get; set; }

        public IList<Guid> ServiceUuids { get; } = new List<Guid>();
    }

    public sealed class BluetoothLEAdvertisementFilter
    {
        public BluetoothLEAdvertisement Advertisement { get; set; } = new BluetoothLEAdvertisement();
    }

    public enum BluetoothLEAdvertisementWatcherStatus
    {
        Created,
        Started,
        /// <summary>
        /// Stopped is 2 here, where Windows numbers it 3, after Stopping; this stub has no Stopping
        /// or Aborted status.
        /// </summary>
        Stopped
    }

    public enum BluetoothLEScanningMode
    {
        /// <summary>
        /// Active is 0 here, where Windows gives Passive 0 and Active 1, and the watcher here never
        /// reads its mode.
        /// </summary>
        Active
    }

    public sealed class BluetoothLEAdvertisementReceivedEventArgs
    {
        public ulong BluetoothAddress { get; }

        internal BluetoothLEAdvertisementReceivedEventArgs(ulong bluetoothAddress)
        {
            BluetoothAddress = bluetoothAddress;
        }
    }

    public sealed class BluetoothLEAdvertisementWatcher
    {
        public static readonly TimeSpan AdvertisingInterval = TimeSpan.FromMilliseconds(500);

        private readonly BluetoothLEAdvertisementFilter filter;
        private Timer timer;

        public BluetoothLEScanningMode ScanningMode { get; set; }

        public BluetoothLEAdvertisementWatcherStatus Status { get; private set; }

        public event TypedEventHandler<BluetoothLEAdvertisementWatcher, BluetoothLEAdvertisementReceivedEventArgs> Received;

        public BluetoothLEAdvertisementWatcher(BluetoothLEAdvertisementFilter advertisementFilter)
        {
            filter = advertisementFilter;
        }

        public void Start()
        {
            if (!SimulatedRadio.IsUp) throw new InvalidOperationException("No Bluetooth radio.");
            Status = BluetoothLEAdvertisementWatcherStatus.Started;
            timer = new Timer(_ => Listen(), null, TimeSpan.Zero, AdvertisingInterval);
        }

        public void Stop()
        {
            timer.Dispose();
            Status = BluetoothLEAdvertisementWatcherStatus.Stopped;
        }

        private void Listen()
        {
            foreach (var peripheral in SimulatedRadio.LEPeripherals.Where(p => filter.Advertisement.ServiceUuids.All(p.AdvertisedServices.Contains)))
                Received?.Invoke(this, new BluetoothLEAdvertisementReceivedEventArgs(peripheral.Address));
        }
    }
}
