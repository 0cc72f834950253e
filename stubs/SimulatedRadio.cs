// Stand-in for the machine's Bluetooth radio and the peripherals in its range: a test or the
// example sets them up; the Bluetooth stand-ins of InTheHand and Windows answer from them.
using InTheHand.Bluetooth;
using InTheHand.Net.Bluetooth;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;

namespace Stubs
{
    public static class SimulatedRadio
    {
        /// <summary>
        /// The radio and its classic peripherals are kept in an environment variable: discovery
        /// runs in a second AppDomain, which sees no static field of this one.
        /// </summary>
        private const string Variable = "STUBS_BLUETOOTH_RADIO";

        private static readonly List<ClassicPeripheral> classicPeripherals = new List<ClassicPeripheral>();

        private static readonly List<(ulong Address, string Name, Guid[] AdvertisedServices, BluetoothDevice Device)> lePeripherals =
            new List<(ulong, string, Guid[], BluetoothDevice)>();

        private static int failNextLookup;

        public static readonly TimeSpan InquiryLength = TimeSpan.FromSeconds(1);

        public static bool IsUp => Environment.GetEnvironmentVariable(Variable) != null;

        public static void SetUp()
        {
            if (!IsUp) Environment.SetEnvironmentVariable(Variable, "radio");
        }

        /// <summary>
        /// Takes the radio away, with every peripheral.
        /// </summary>
        public static void TearDown()
        {
            classicPeripherals.ForEach(p => p.Dispose());
            classicPeripherals.Clear();
            lock (lePeripherals) lePeripherals.Clear();
            failNextLookup = 0;
            Environment.SetEnvironmentVariable(Variable, null);
        }

        /// <summary>
        /// Sets the radio up, with a classic peripheral in range.
        /// </summary>
        public static ClassicPeripheral AddClassic(ulong address, string name, DeviceClass deviceClass, string pin)
        {
            SetUp();
            var peripheral = new ClassicPeripheral(pin);
            classicPeripherals.Add(peripheral);
            Environment.SetEnvironmentVariable(Variable, Environment.GetEnvironmentVariable(Variable)
                + $"\n{address}\t{(int)deviceClass}\t{peripheral.Port}\t{name}");
            return peripheral;
        }

        /// <summary>
        /// Sets the radio up, with an LE peripheral in range that advertises those services and
        /// has that GATT service (or none). Its device shows whether a central is connected.
        /// </summary>
        public static BluetoothDevice AddLE(ulong address, string name, Guid[] advertisedServices, GattService service)
        {
            SetUp();
            var device = new BluetoothDevice(service);
            lock (lePeripherals) lePeripherals.Add((address, name, advertisedServices, device));
            return device;
        }

        internal static (ulong Address, string Name, Guid[] AdvertisedServices, BluetoothDevice Device)[] LEPeripherals
        {
            get { lock (lePeripherals) return lePeripherals.ToArray(); }
        }

        /// <summary>
        /// The next LE device lookup fails, as when the adapter is briefly unavailable.
        /// </summary>
        public static void FailNextLookup() => Interlocked.Exchange(ref failNextLookup, 1);

        internal static bool LookupFails() => Interlocked.Exchange(ref failNextLookup, 0) == 1;

        internal static string LEDeviceId(ulong address) => $"BluetoothLE#{address:x12}";

        /// <summary>
        /// The classic peripherals in range, readable from every AppDomain of the process.
        /// </summary>
        internal static IEnumerable<(ulong Address, DeviceClass DeviceClass, int Port, string Name)> Classics =>
            (Environment.GetEnvironmentVariable(Variable) ?? "").Split('\n').Skip(1)
                .Select(line => line.Split(new[] { '\t' }, 4))
                .Select(f => (ulong.Parse(f[0], CultureInfo.InvariantCulture), (DeviceClass)int.Parse(f[1], CultureInfo.InvariantCulture), int.Parse(f[2], CultureInfo.InvariantCulture), f[3]))
                .ToList();
    }
}
