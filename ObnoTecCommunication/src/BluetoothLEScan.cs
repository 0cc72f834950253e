/*
 * Runs one process-wide Bluetooth LE scan, filtered on the service UUID in
 * BluetoothLEConstants.ObnotecService, and keeps a list of recently seen devices. Initialize must
 * run before StartScan or StopScan. It builds an active watcher whose Received events push device
 * addresses into a bounded channel, and it starts a background task that drains the channel. That
 * task resolves each address to a device and records its name and time in two dictionaries keyed
 * by address. Devices filters these to the ones seen in the last 20 seconds. Adapter availability
 * is cached once it is found positive.
 */
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Devices.Bluetooth;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Collections.Generic;
using System;
using System.Linq;

namespace ObnoTec.Communication
{
    public static class BluetoothLEScan
    {
        private const int AvailableTimeout = 20; // seconds

        private static BluetoothLEAdvertisementWatcher _watcher;
        /// <summary>
        /// Null until first checked. A true value sticks, while false is queried again on the next
        /// check, so an adapter that appears later is found.
        /// </summary>
        private static bool? _isBluetoothAvailable;
        /// <summary>
        /// Keyed by Bluetooth address, so a repeat advertisement overwrites the name and refreshes
        /// the time, and each device appears once. Entries stay here and drop out of Devices only
        /// by age.
        /// </summary>
        private static readonly Dictionary<ulong, string> _deviceCache = new();
        private static readonly Dictionary<ulong, DateTime> _lastSeen = new();
        /// <summary>
        /// Capacity 10 with DropOldest: during a burst the newest ten addresses are kept and older
        /// unprocessed ones are discarded, so TryWrite on the event thread never waits.
        /// </summary>
        private static readonly Channel<ulong> _detectedDevicesAdvertisementChannel
            = Channel.CreateBounded<ulong>(new BoundedChannelOptions(10) { FullMode = BoundedChannelFullMode.DropOldest, SingleReader = true, SingleWriter = true });
        private static bool _isInitialized = false;

        private static Task OnAdvertisementReceivedAsync(BluetoothLEAdvertisementWatcher watcher, BluetoothLEAdvertisementReceivedEventArgs e)
        {
            // Only the address is taken here; the slow device lookup happens on the background
            // reader, which keeps the watcher's event handler short.
            _detectedDevicesAdvertisementChannel.Writer.TryWrite(e.BluetoothAddress);
            return Task.CompletedTask;
        }

        private static async Task ProcessDetectedDeviceAdvertisement()
        {
            var reader = _detectedDevicesAdvertisementChannel.Reader;
            // Runs for as long as WaitToReadAsync returns true, handling one address per pass.
            while (await reader.WaitToReadAsync().ConfigureAwait(false))
            {
                if (reader.TryRead(out var bluetoothAddress))
                {
                    try
                    {
                        // this can be NULL; the device holds a native handle until disposed
                        using var device = await Windows.Devices.Bluetooth.BluetoothLEDevice.FromBluetoothAddressAsync(bluetoothAddress);
                        // Devices without a name are not cached, so they are never listed.
                        if (device != null && !string.IsNullOrEmpty(device.Name))
                        {
                            // Both dictionaries are written only together, under the lock that
                            // GetAvailableCachedDevices reads them with, so every cache key has a
                            // last-seen entry for its lookup.
                            lock (_deviceCache)
                            {
                                _deviceCache[device.BluetoothAddress] = device.Name;
                                _lastSeen[device.BluetoothAddress] = DateTime.Now;
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // A failed lookup, e.g. while the adapter is unavailable, skips this address only.
                    }
                }
            }
        }

        private static IEnumerable<(ulong address, string name)> GetAvailableCachedDevices(DateTime now)
        {
            // A device counts as available for 20 seconds after its last advertisement; ToList
            // snapshots the result under the lock, so callers do not enumerate live dictionaries.
            lock (_deviceCache)
            {
                // Example: with now at 12:00:30, a device last seen at 12:00:15 (15 s ago) is
                // listed, and one seen at 12:00:05 (25 s ago) is not.
                return _deviceCache.Where(x => (now - _lastSeen[x.Key]).TotalSeconds < AvailableTimeout)
                                  .Select(x => (x.Key, x.Value))
                                  .ToList();
            }
        }

        public static void StartScan()
        {
            // Calling before Initialize throws here, because _watcher is still null at that point.
            if (!_isInitialized)
                throw new InvalidOperationException("BluetoothLEScan is not initialized");

            // Without a usable LE adapter, the call returns silently and no scan starts.
            if (!IsBluetoothAvailable)
                return;

            // Starts only from Created or Stopped; in Started or Stopping the call does nothing.
            // An exception from Start is ignored, so scanning simply stays off.
            if (_watcher.Status == BluetoothLEAdvertisementWatcherStatus.Created || _watcher.Status == BluetoothLEAdvertisementWatcherStatus.Stopped)
            {
                try
                {
                    _watcher.Start();
                }
                catch (Exception)
                {
                }
            }
        }

        public static void StopScan()
        {
            if (!_isInitialized)
                throw new InvalidOperationException("BluetoothLEScan is not initialized");

            // Stops only a running watcher; other states leave it as it is.
            if (_watcher.Status == BluetoothLEAdvertisementWatcherStatus.Started)
            {
                _watcher.Stop();
            }
        }

        public static IEnumerable<(ulong address, string name)> Devices
        {
            get => GetAvailableCachedDevices(DateTime.Now);
        }

        public static bool IsBluetoothAvailable
        {
            get
            {
                try
                {
                    // Windows versions below 6.2 report false without touching WinRT.
                    if (Environment.OSVersion.Version.Major < 6 || (Environment.OSVersion.Version.Major == 6 && Environment.OSVersion.Version.Minor < 2))
                    {
                        if (!_isBluetoothAvailable.HasValue)
                        {
                            _isBluetoothAvailable = false;
                        }
                        return false;
                    }

                    return IsBluetoothAvailableWinrtCheck;
                }
                catch (Exception)
                {
                    _isBluetoothAvailable = false;
                    return false;
                }
            }
        }

        private static bool IsBluetoothAvailableWinrtCheck
        {
            get
            {
                try
                {
                    // Queries the adapter whenever the cached value is null or false; once it is
                    // true, later calls return it without a query.
                    if (!_isBluetoothAvailable.GetValueOrDefault())
                    {
                        // Blocks the calling thread until the adapter lookup completes.
                        var adapter = Windows.Devices.Bluetooth.BluetoothAdapter.GetDefaultAsync().AsTask().GetAwaiter().GetResult();

                        if (adapter == null)
                        {
                            _isBluetoothAvailable = false;
                        }
                        else
                        {
                            // An adapter counts only if it supports Low Energy.
                            _isBluetoothAvailable = adapter.IsLowEnergySupported;
                        }
                    }
                    return _isBluetoothAvailable.GetValueOrDefault();
                }
                catch (Exception)
                {
                    _isBluetoothAvailable = false;
                    return false;
                }
            }
        }

        public static void Initialize()
        {
            // A repeat call after initialization returns without building a second watcher or
            // reader.
            if (_isInitialized)
                return;

            var filter = new BluetoothLEAdvertisementFilter();
            // The watcher's filter is built from these flags and the service UUID.
            var advertisementFilter = new BluetoothLEAdvertisement
            {
                Flags = BluetoothLEAdvertisementFlags.GeneralDiscoverableMode | BluetoothLEAdvertisementFlags.ClassicNotSupported,
                ServiceUuids = { BluetoothLEConstants.ObnotecService }
            };
            filter.Advertisement = advertisementFilter;

            // Active mode sends scan requests, so scan-response data is received as well as the
            // advertisement.
            _watcher = new BluetoothLEAdvertisementWatcher(filter)
            {
                ScanningMode = BluetoothLEScanningMode.Active
            };
            _watcher.Received += (w, e) => _ = OnAdvertisementReceivedAsync(w, e);

            // The channel reader starts before any scan, so addresses are drained as soon as
            // StartScan runs.
            _ = Task.Run(() => ProcessDetectedDeviceAdvertisement());

            // Set last, once the watcher exists, because StartScan and StopScan use this flag as
            // their guard before touching _watcher.
            _isInitialized = true;
        }
    }
}
