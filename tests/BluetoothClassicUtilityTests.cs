/*
 * Tests the classic Bluetooth utility. It discovers medical peripherals on the simulated radio and
 * monitors Bluetooth USB dongles among the simulated Plug and Play devices. Error code 22 marks a
 * disabled device and 0 a working one. The helper service is started before every test. Dispose
 * stops monitoring before it stops the service and clears the devices and the radio.
 */
using InTheHand.Net.Bluetooth;
using ObnoTec.Communication;
using Stubs;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace ObnoTec.Tests
{
    public class BluetoothClassicUtilityTests : IDisposable
    {
        /// <summary>
        /// The tests expect monitoring to prefer Ours over the other two IDs.
        /// </summary>
        private const string Ours = @"USB\VID_0A12&PID_0001\1";
        private const string Other = @"USB\VID_8087&PID_0029\1";
        private const string Another = @"USB\VID_0BDA&PID_B00A\1";

        /// <summary>
        /// The helper service runs for every test, and the failing-update test stops it so that
        /// enabling a dongle fails.
        /// </summary>
        public BluetoothClassicUtilityTests() => BluetoothHelperService.Start();

        public void Dispose()
        {
            // Monitoring stops before the service and the tables go, so no report or change from
            // one test reaches the next.
            BluetoothClassicUtility.StopDeviceMonitoring();
            BluetoothHelperService.Stop();
            PnPEntities.Clear();
            SimulatedRadio.TearDown();
        }

        /// <summary>
        /// Every device here is plugged with the Bluetooth class GUID.
        /// </summary>
        private static void Plug(string deviceId, uint code) => PnPEntities.Plug(deviceId, UsbBluetoothDevice.BluetoothClassGuid, code);

        [Fact]
        public async Task DiscoversMedicalPeripheralsOnly()
        {
            // With no radio, Bluetooth is unavailable and discovery finds nothing.
            Assert.False(BluetoothClassicUtility.IsBluetoothAvailable());
            Assert.Empty(await BluetoothClassicUtility.GetDevicesAsync(5000));

            SimulatedRadio.AddClassic(0x0A, "Myo2Pro-AB12", DeviceClass.Medical, "1");
            // The headset's class is not Medical, so both discovery calls leave it out.
            SimulatedRadio.AddClassic(0x0B, "Headset", (DeviceClass)0x0400, "1");

            Assert.True(BluetoothClassicUtility.IsBluetoothAvailable());
            Assert.Equal(new[] { ("Myo2Pro-AB12", 0x0AUL) }, await BluetoothClassicUtility.GetDevicesAsync(5000));
            Assert.Equal(new[] { ("Myo2Pro-AB12", 0x0AUL) }, BluetoothClassicUtility.GetDevices(5000));
            // A limit of 100 finds nothing where 5000 found the peripheral, since each inquiry on
            // the simulated radio lasts InquiryLength, one second.
            Assert.Empty(await BluetoothClassicUtility.GetDevicesAsync(100));
        }

        [Fact]
        public void MonitoringPrefersOurDongleAndReportsChanges()
        {
            Plug(Ours, 22);
            Plug(Other, 0);
            var reports = new BlockingCollection<(string, uint)[]>();
            bool Reported((string, uint) device)
            {
                // Waits up to three seconds for each next report, skips reports that don't list
                // the device, and returns false once none comes in time.
                while (reports.TryTake(out var report, 3000))
                    if (report.Contains(device)) return true;
                return false;
            }

            BluetoothClassicUtility.StartDeviceMonitoring();
            BluetoothClassicUtility.StartDeviceMonitoring(devices => reports.Add(devices.Select(d => (d.DeviceID, d.ConfigManagerErrorCode)).ToArray()));
            // Starting the monitoring swaps the two before it returns: our dongle goes from 22 to
            // 0 and the other from 0 to 22.
            Assert.Equal((0u, 22u), (PnPEntities.GetErrorCode(Ours), PnPEntities.GetErrorCode(Other)));

            // Reported a second after the plug-in, and again once the rules have disabled it.
            Plug(Another, 0);
            Assert.True(Reported((Another, 0u)));
            Assert.True(Reported((Another, 22u)));

            BluetoothClassicUtility.StopDeviceMonitoring();
            PnPEntities.Unplug(Another);
            // After StopDeviceMonitoring, an unplug brings no report within 1.5 seconds.
            Assert.False(reports.TryTake(out _, 1500));
        }

        [Fact]
        public void DongleThatCannotStartIsDisabledThenEnabled()
        {
            Plug(Ours, 10);

            BluetoothClassicUtility.StartDeviceMonitoring();

            // A dongle with code 10, which cannot start, is disabled at once.
            Assert.Equal(22u, PnPEntities.GetErrorCode(Ours));
            // The result of WaitFor is not asserted; the next line checks the code after up to
            // five seconds.
            TestHelpers.WaitFor(() => PnPEntities.GetErrorCode(Ours) == 0, 5000);
            Assert.Equal(0u, PnPEntities.GetErrorCode(Ours));
        }

        [Fact]
        public void WithoutOurDongleAndNoneWorkingTheFirstOtherIsEnabled()
        {
            Plug(Other, 22);
            Plug(Another, 22);

            BluetoothClassicUtility.StartDeviceMonitoring();

            // Without our dongle, Other, plugged first, is enabled, while Another stays disabled.
            Assert.Equal((0u, 22u), (PnPEntities.GetErrorCode(Other), PnPEntities.GetErrorCode(Another)));
        }

        [Fact]
        public void FailedUpdateAfterAnEventEndsTheDebounce()
        {
            int reports = 0;
            // Stopping the service that the constructor started makes the dongle change fail.
            BluetoothHelperService.Stop();
            BluetoothClassicUtility.StartDeviceMonitoring(devices => Interlocked.Increment(ref reports));

            // The helper service is unreachable, so enabling the plugged dongle fails once.
            Plug(Ours, 22);
            Thread.Sleep(3500);

            // Within 3.5 seconds, exactly one report comes for the plug-in followed by the failed
            // update.
            Assert.Equal(1, reports);
        }
    }
}
