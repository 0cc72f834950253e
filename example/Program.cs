/*
 * Runs the libraries end to end in a temporary folder. It creates the encrypted database and an
 * export file under Data, backs that folder up, restores the backup into a sibling folder and
 * lists the restored files. It then builds a short sample series and prints values read from it.
 * Last, it registers simulated Bluetooth Classic and LE peripherals, connects to each one and uses
 * SendAsync to write a text and read the same number of bytes back.
 */
using DataAccessLayer;
using InTheHand.Bluetooth;
using InTheHand.Net.Bluetooth;
using ObnoTec;
using ObnoTec.Communication;
using ObnoTec.Models;
using Stubs;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Example
{
    /// <summary>
    /// Uses the two libraries the way the desktop program does.
    /// </summary>
    internal static class Program
    {
        private static async Task Main()
        {
            var root = Path.Combine(Path.GetTempPath(), "ObnoTecExample");
            // Deleting the folder first makes each run start empty; otherwise files left by
            // earlier runs would stay in Restored and be listed too.
            if (Directory.Exists(root)) Directory.Delete(root, true);
            var data = Path.Combine(root, "Data");
            Directory.CreateDirectory(Path.Combine(data, "Export"));
            // The CREATE statements give no rows, so QueryColumn just runs them and returns an
            // empty list; the using block closes the connection before the backup reads the
            // folder.
            using (var database = new Database(Path.Combine(data, DatabaseHelper.DatabaseFileName), DatabaseHelper.DatabasePassword))
                database.QueryColumn<object>("CREATE TABLE Patients (Id INTEGER, Name TEXT); CREATE TABLE Users (Id INTEGER, Name TEXT);");
            File.WriteAllText(Path.Combine(data, "Export", "session1.csv"), "time;value\n0;2\n");

            var backup = Path.Combine(root, BackupHelper.CreateFileName());
            BackupHelper.Backup(backup, data);
            Console.WriteLine($"Backup: {Path.GetFileName(backup)}");
            var restored = Path.Combine(root, "Restored");
            Directory.CreateDirectory(restored);
            BackupHelper.Restore(backup, restored);
            foreach (var file in Directory.GetFiles(restored, "*", SearchOption.AllDirectories))
                Console.WriteLine($"Restored: {file.Substring(restored.Length + 1)}");

            var samples = new List<Sample>();
            samples.AddStim(0, 2);
            samples.AddStim(1, 4);
            samples.AddStim(3, 1);
            Console.WriteLine($"Average threshold over 4 s: {samples.GetAverageThreshold(4)}");
            Console.WriteLine($"Threshold at 2 s: {samples.GetThresholdAt(2)}");
            Console.WriteLine($"Largest value: {samples.GetMaxValue()}");

            // Bluetooth Classic: a simulated peripheral (stubs/) stands in for the device.
            SimulatedRadio.AddClassic(0x001122334455, "Myo2Pro_v1.3-ab12", DeviceClass.Medical, "1234");
            // The address and PIN match the simulated peripheral. That peripheral sends back any
            // text that is not PING and does not begin with PIN, so the printed answer is the text
            // that was sent.
            var classic = new BluetoothClassicDevice("Myo2Pro_v1.3-ab12", 0x001122334455) { Pin = "1234" };
            using (var connection = await classic.ConnectAsync())
                Console.WriteLine($"{classic.DisplayName} answered: {await SendAsync(connection, "hello classic")}");

            // Bluetooth LE: a simulated peripheral with the device's service; scan, then connect.
            var service = new GattService(BluetoothLEConstants.ObnotecService,
                new GattCharacteristic(BluetoothLEConstants.ObnotecCharacteristicSendToCentralUuid, GattCharacteristicProperties.Notify),
                new GattCharacteristic(BluetoothLEConstants.ObnotecCharacteristicReceiveFromCentralUuid, GattCharacteristicProperties.Write),
                new GattCharacteristic(BluetoothLEConstants.ObnotecCharacteristicNameUuid, GattCharacteristicProperties.Read));
            // The stub returns what is written to the receive characteristic as a notification on
            // the send characteristic once its notifications are on, which is how SendAsync reads
            // its own text back.
            SimulatedRadio.AddLE(0xC0FFEE000001, "Myo4Pro_v2.0-c0ffee", new[] { BluetoothLEConstants.ObnotecService }, service);
            BluetoothLEScan.Initialize();
            BluetoothLEScan.StartScan();
            await Task.Delay(1000);
            BluetoothLEScan.StopScan();
            foreach (var (address, name) in BluetoothLEScan.Devices)
            {
                var le = new BluetoothLEDevice(name, address, CancellationToken.None);
                using (var connection = await le.ConnectAsync())
                    Console.WriteLine($"{le.DisplayName} ({address:X12}) answered: {await SendAsync(connection, "hello LE")}");
            }
        }

        /// <summary>
        /// Sends the text and reads as many bytes back.
        /// </summary>
        private static async Task<string> SendAsync(IConnection connection, string text)
        {
            var buffer = Encoding.ASCII.GetBytes(text);
            await connection.WriteBytesAsync(buffer, 0, buffer.Length);
            // A read can give fewer bytes than were asked for, so the loop keeps reading into the
            // rest of the buffer until it is full. With "hello LE" (8 bytes), reads of 5 and 3
            // would fill it. The answer overwrites the sent bytes.
            for (int read = 0; read < buffer.Length;)
                read += await connection.ReadBytesAsync(buffer, read, buffer.Length - read);
            return Encoding.ASCII.GetString(buffer);
        }
    }
}
