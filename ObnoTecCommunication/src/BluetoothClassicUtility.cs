using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using InTheHand.Net.Sockets;

namespace ObnoTec.Communication
{
    public static class BluetoothClassicUtility
    {
        #region Fields and Constants
        public static readonly TimeSpan InquiryLength = TimeSpan.FromSeconds(3.0);
        public static readonly int ReceiveTimeout = 1000;

        // The URI for the pipe.
        private const string pipeUri = "net.pipe://localhost/Verity.BluetoothHelperServicePipe";

        private static readonly object deviceLocker;

        private static readonly Dictionary<string, UsbBluetoothDevice> devices;

        private static readonly System.Timers.Timer timer;

        private static ManagementEventWatcher watcher;

        private static Action<IEnumerable<UsbBluetoothDevice>> devicesChange;

        // A named pipe to the helper service.
        private static ChannelFactory<IBluetoothHelperService> pipeFactory;

        // The channel to the helper service.
        private static IBluetoothHelperService channel;

        #endregion
        #region Initialization
        static BluetoothClassicUtility()
        {
            deviceLocker = new object();
            devices = new Dictionary<string, UsbBluetoothDevice>();
            // The one-second timer debounces bursts of device events into one callback and one
            // update.
            timer = new System.Timers.Timer(1000);
            timer.Elapsed += TimerElapsed;
        }
        #endregion
        #region Methods
        /// <summary>
        /// Returns a boolean indicating whether bluetooth is available or not
        /// </summary>
        /// <returns>True if bluetooth is available, false otherwise.</returns>
        public static bool IsBluetoothAvailable()
        {
            return InTheHand.Net.Bluetooth.BluetoothRadio.Default != null;
        }

        /// <summary>
        /// Async method that allows to perform a bluetooth discovery. Returns discovered bluetooth devices information.
        /// </summary>
        /// <returns>Task completion returns the information about discovered bluetooth devices.</returns>
        public static async Task<(string DeviceName, ulong DeviceAddress)[]> GetDevicesAsync(int msTimeout = -1, CancellationToken token = default)
        {
            var scanExecution = new BtClassicScanExecution(token);
            return await scanExecution.DiscoverDevicesAsync(msTimeout);
        }

        /// <summary>
        /// Allows to perform a bluetooth discover synchronously. Returns discovered bluetooth devices information.
        /// </summary>
        /// <returns>The information about discovered bluetooth devices.</returns>
        public static (string DeviceName, ulong DeviceAddress)[] GetDevices(int msTimeout = -1)
        {
            // Running on the thread pool keeps the blocking wait from deadlocking a caller that
            // has a synchronization context.
            return Task.Run(() => GetDevicesAsync(msTimeout)).ConfigureAwait(false).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Allows to subscribe to get changes on USB connected BT dongles
        /// </summary>
        /// <param name="change">A delegate that when invoked returns current connect BT dongle's as a list of UsbBluetoothDevice</param>
        public static void StartDeviceMonitoring(Action<IEnumerable<UsbBluetoothDevice>> change = null)
        {
            lock (deviceLocker)
            {
                // Restarting first drops the earlier watcher, channel and device list, so
                // devices.Add below does not meet duplicate keys from a prior run.
                StopDeviceMonitoring();

                devicesChange = change;

                // watch for device change events
                watcher = new ManagementEventWatcher(
                    "SELECT * FROM __InstanceOperationEvent WITHIN 10 WHERE TargetInstance ISA 'Win32_PnPEntity'");
                watcher.EventArrived += EventArrived;
                watcher.Start();

                // Create a channel to the hardware control helper running in a different domaine/process.
                var binding = new NetNamedPipeBinding();
                var address = new EndpointAddress(pipeUri);
                pipeFactory = new ChannelFactory<IBluetoothHelperService>(binding, address);
                channel = pipeFactory.CreateChannel();

                // do an initial device listing 
                using (var s = new ManagementObjectSearcher("SELECT * FROM Win32_PnPEntity"))
                {

                    foreach (var bluetoothDevice in from ManagementBaseObject device in s.Get()
                                                    where device["ClassGuid"] != null
                                                    select new UsbBluetoothDevice(device)
                                                        into bluetoothDevice
                                                    where bluetoothDevice.IsBluetooth
                                                    select bluetoothDevice)
                    {
                        // Add throws on a duplicate DeviceID; the list was just cleared, so only a
                        // duplicate within one query can do so.
                        devices.Add(bluetoothDevice.DeviceID, bluetoothDevice);
                    }
                }

                UpdateDevices();
            }
        }

        /// <summary>
        /// Stops device monitoring.
        /// </summary>
        public static void StopDeviceMonitoring()
        {
            lock (deviceLocker)
            {
                if (watcher != null)
                {
                    // The callback is cleared before the timer stops, so a pending tick that
                    // already waits for the lock reports nothing.
                    devicesChange = null;
                    watcher.Dispose();
                    watcher = null;
                    devices.Clear();
                    timer.Stop();
                    pipeFactory.Close();
                    channel = null;
                }
            }
        }

        private static void EventArrived(object sender, EventArrivedEventArgs e)
        {
            try
            {
                lock (deviceLocker)
                {
                    var targetInst = e.NewEvent["TargetInstance"] as ManagementBaseObject;
                    var className = e.NewEvent.ClassPath.ClassName;
                    var dev = new UsbBluetoothDevice(targetInst);
                    if (dev.IsBluetooth)
                    {
                        if (className == "__InstanceDeletionEvent")
                        {
                            // Deletions remove the entry; creations and modifications replace it,
                            // so each DeviceID appears only once.
                            devices.Remove(dev.DeviceID);
                        }
                        else
                        {
                            devices[dev.DeviceID] = dev;
                        }
                        // Restarting the timer on each event delays the update until one second
                        // after the last event.
                        timer.Stop();
                        timer.Start();
                     }
                }
            }
            catch
            {
                // ignore
            }
        }

        private static void TimerElapsed(object sender, ElapsedEventArgs e)
        {
            lock (deviceLocker)
            {
                // Stopped first, so a failing callback or update does not leave the timer firing.
                timer.Stop();
                devicesChange?.Invoke(devices.Values);
                UpdateDevices();
            }
        }

        // check current state of BT dongle's and enable/disable as required
        private static void UpdateDevices()
        {
            var values = devices.Values;
            // Adapters are split into our own sticks and other adapters, and each group is then
            // filtered to those reporting error code 0.
            var ours = values.Where(x => x.IsOurStick).ToList();
            var others = values.Where(x => !x.IsOurStick).ToList();
            var ourWorking = (from x in ours where x.ConfigManagerErrorCode == 0 select x).ToList();
            var othersWorking = (from x in others where x.ConfigManagerErrorCode == 0 select x).ToList();

            // Once any of our sticks is present, every other working adapter is disabled so only
            // ours is used.
            if (ours.Count > 0 && othersWorking.Count > 0)
            {
                // disable all other BT dongle's if our BT dongle is connected
                othersWorking.ForEach(d => SetDeviceEnabled(d.ClassGuid, d.DeviceID, false));
            }
            if (ours.Count > 0 && ourWorking.Count == 0)
            {
                // enable the first of BT dongle found     
                EnableDevice(ours.First(), "our");
            }
            // Another adapter is enabled only when none of ours exist and none of the others are
            // working.
            if (ours.Count == 0 && othersWorking.Count == 0 && others.Count > 0)
            {
                // enable the first of BT dongle found     
                EnableDevice(others.First(), "other");
            }
        }

        private static void EnableDevice(UsbBluetoothDevice d, string type)
        {
            // Error code 10 leads to a disable request and 22 to an enable request; any other code
            // is left alone.
            if (d.ConfigManagerErrorCode == 10)
            {
                // needs to be disabled
                SetDeviceEnabled(d.ClassGuid, d.DeviceID, false);
            }
            else if (d.ConfigManagerErrorCode == 22)
            {
                // needs to be enabled
                SetDeviceEnabled(d.ClassGuid, d.DeviceID, true);
            }
        }

        private static void SetDeviceEnabled(Guid classGuid, string instanceId, bool enable)
        {
            // This throws if monitoring has been stopped, because the channel is null then.
            channel.SetDeviceEnabled(classGuid, instanceId, enable);
        }
        #endregion

        private class BtClassicScanExecution
        {
            private CancellationToken cancellationToken;

            public BtClassicScanExecution(CancellationToken cancellationToken)
            {
                this.cancellationToken = cancellationToken;
            }

            public async Task<(string DeviceName, ulong DeviceAddress)[]> DiscoverDevicesAsync(int msTimeout = -1)
            {
                // Basically runs the discovery logic in a separate AppDomain that will be unloaded after its use.
                // This allows to Abort the thread if the operation is being cancelled or times out.
                cancellationToken.ThrowIfCancellationRequested();
                AppDomain bluetoothDomain = null;
                try
                {
                    // A separate AppDomain holds the blocking discovery so it can be unloaded when
                    // the wait ends by timeout or cancellation.
                    bluetoothDomain = AppDomain.CreateDomain("BtScanExecution");
                    var task = Task.Run(() => bluetoothDomain.DoCallBack(() =>
                    {
                        // Starting from an empty array means a failed scan still stores a result
                        // instead of leaving it unset.
                        var result = Enumerable.Empty<(string DeviceName, ulong DeviceAddress)>().ToArray();
                        try
                        {
                            using (var client = new BluetoothClient())
                            {
                                result = client.DiscoverDevices()
                                    .Where(x => x.ClassOfDevice.Device == InTheHand.Net.Bluetooth.DeviceClass.Medical)
                                    .Select(x => (x.DeviceName, x.DeviceAddress.ToUInt64())).ToArray();

                            }
                        }
                        catch (PlatformNotSupportedException) //When the machine has no bluetooth adapter
                        { }
                        catch { }
                        // The result is passed back through domain data because the callback
                        // cannot return a value across domains.
                        AppDomain.CurrentDomain.SetData("Result", result);
                    }), cancellationToken);

                    try
                    {
                        // This task throws OperationCancelledException, if the token
                        // gets cancelled.
                        await Task.WhenAny(Task.Delay(msTimeout, cancellationToken), task).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                    }

                    object resultData = bluetoothDomain.GetData("Result");
                    // Null means the scan did not finish before the timeout or cancellation, and
                    // an empty array is returned.
                    if (resultData == null)
                    {
                        return Enumerable.Empty<(string DeviceName, ulong DeviceAddress)>().ToArray();
                    }

                    return (((string DeviceName, ulong DeviceAddress)[])resultData).ToArray();
                }
                finally
                {
                    if (bluetoothDomain != null)
                    {
                        // Unloading stops a scan that is still running and frees the domain
                        // whether or not it finished.
                        AppDomain.Unload(bluetoothDomain);
                    }
                }
            }
        }
    }
}
