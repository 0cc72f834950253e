/*
 * Parses advertised classic Bluetooth names into identifier, name, version and type, and runs the
 * connect-and-pin handshake for a device. ConnectAsync records retry count, status text and
 * failure reason on the device, so that object carries state between successive attempts. On
 * success the connected client is wrapped in a BluetoothClassicReader, which becomes the returned
 * connection; on failure a reason is stored, the client is disposed and the exception is rethrown.
 */
using InTheHand.Net;
using InTheHand.Net.Bluetooth;
using InTheHand.Net.Sockets;
using ObnoTec.Communication.Exceptions;
using System;
using System.IO;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace ObnoTec.Communication
{
    internal static class BluetoothClassicDeviceHelper
    {

        /// <summary>
        /// Default system logger.
        /// </summary>
        private static void DefaultLog(string message) { }

        /// <summary>
        /// Logger for class outputs
        /// </summary>
        public static Action<string> Log = DefaultLog;

        public static BluetoothDeviceIdNameType ParseName(BluetoothAddress address, string name)
        {
            if (string.IsNullOrEmpty(name)) throw new ArgumentNullException(nameof(name), "Name parameter cannot be null or empty.");

            var retVal = new BluetoothDeviceIdNameType();

            // If the actual name of the device is not known, the address-string is reported instead:
            name = name == address.ToString("C") ? "" : name;
            // Spilt apart:
            var nameParts = name.Split(new char[] { '-' });
            // Worked example: "MyoPro_v1.2-ab12" splits into "MyoPro_v1.2" and "ab12"; stripping
            // from the first "_v" to the end gives "MyoPro".
            retVal.Name = Regex.Replace(nameParts[0], "_v.+$", "");

            var version = Regex.Match(nameParts[0], "_v.+$").Value;
            if (!string.IsNullOrEmpty(version))
            {
                // Substring(2) drops the "_v" prefix, so the example's version is "1.2".
                retVal.Version = version.Substring(2);
            }
            // The example's identifier becomes "AB12"; any segments after a second hyphen are
            // ignored.
            retVal.VmlId = nameParts.Length > 1 ? nameParts[1].ToUpper() : "";
            if (BaseBluetoothDevice.SecondNames.ContainsKey(retVal.Name))
            {
                retVal.Name = BaseBluetoothDevice.SecondNames[retVal.Name];
            }

            // After the SecondNames swap ("MyoPro" to "MyoPlus1Pro") the name must match a
            // DeviceType member name, compared case-sensitively; anything else yields Unknown.
            if (Enum.TryParse(retVal.Name, out DeviceType result))
            {
                retVal.DeviceType = result;
            }
            else
            {
                retVal.DeviceType = DeviceType.Unknown;
            }
            return retVal;
        }

        public static async Task<IConnection> ConnectAsync(BaseBluetoothDevice device, BluetoothAddress address, CancellationToken token)
        {
            BluetoothClient client = null;
            try
            {
                // Incremented first, so the first attempt after Reset sees 1 and shows
                // "[Connecting]", while the second shows "[Reconnecting] (2)"; a stored reason is
                // prefixed, e.g. "[Timeout] - [Reconnecting] (2)".
                device.Retries++;
                // Cleared at the start of each attempt so that only an abort requested during this
                // attempt ends it.
                device.Aborted = false;

                string state = "";

                if (device.Reason != null)
                {
                    state += $"[{device.Reason}] - ";
                }

                if (device.Retries > 1)
                {
                    state += $"[Reconnecting] ({device.Retries})";
                }
                else
                {
                    state += "[Connecting]";
                }

                device.ConnectionStatus = state;

                client = new BluetoothClient();
                // Send and receive both use the same timeout value.
                client.Client.ReceiveTimeout = BluetoothClassicUtility.ReceiveTimeout;
                client.Client.SendTimeout = BluetoothClassicUtility.ReceiveTimeout;

                Log(">>> Pair request...");
                BluetoothSecurity.PairRequest(address, "1234");

                Log(">>> Connecting...");
                var connectStart = DateTime.Now;
                // Connects synchronously to the serial-port service; failures here surface as
                // SocketException and are classified in the catch blocks below.
                client.Connect(new BluetoothEndPoint(address, BluetoothService.SerialPort));
                Log($">>> Connected after {(DateTime.Now - connectStart).TotalSeconds}s");
                var reader = new BluetoothClassicReader(client, token);
                device.ConnectionStatus = "SendingPinCode";
                Log($">>> Sending Pin Code {device.Pin}");
                string lastPin = null;
                // The first pass records the current pin, and any later pass that still sees the
                // same pin sets IsPinRequired to signal that a new pin is needed. Each pass tries
                // the pin, waits 500 ms, checks Aborted, pings and checks acceptance; the loop
                // ends only on success, abort, cancellation or an exception.
                while (true)
                {
                    if (lastPin != device.Pin)
                    {
                        lastPin = device.Pin;
                    }
                    else
                    {
                        device.IsPinRequired = true;
                    }

                    if (await reader.InitializeWithPinAsync(device.Pin).ConfigureAwait(false))
                    {
                        break;
                    }

                    // With the token passed, cancellation throws here and is recorded as
                    // UnknownError by the general catch.
                    await Task.Delay(500, token).ConfigureAwait(false);

                    // Stop waiting if the user reentered a new pin
                    if (device.Aborted)
                    {
                        device.Reason = null;
                        device.Retries = 0;
                        device.ConnectionStatus = "";
                        throw new BluetoothAbortedException();
                    }

                    await reader.PingAsync().ConfigureAwait(false);

                    if (await reader.IsPinAcceptedAsync().ConfigureAwait(false))
                    {
                        break;
                    }
                }
                device.Reason = null;
                device.Retries = 0;
                device.ConnectionStatus = "";
                // Nulling the client stops the finally block from disposing it, because the
                // returned reader still uses it.
                client = null;
                return reader;
            }
            catch (SocketException e)
            {
                if (e.SocketErrorCode == SocketError.InvalidArgument)
                {
                    device.Reason = "ConnectionError";

                    // Back-off grows with the retry count and is capped at five seconds: retry 3
                    // waits 1500 ms, retry 10 or later waits 5000 ms. If the token is cancelled
                    // during this wait, the cancellation exception propagates instead of the
                    // socket error.
                    await Task.Delay(Math.Min(device.Retries * 500, 5000), token).ConfigureAwait(false);
                }
                else if (e.SocketErrorCode == SocketError.TimedOut)
                {
                    device.Reason = "Timeout";
                }
                else
                {
                    device.Reason = "UnknownError";
                }

                // The bare throw keeps the original stack; the stored Reason appears as the prefix
                // of the next attempt's status text.
                throw;
            }
            catch (TimeoutException)
            {
                device.Reason = "ConnectionTimeout";
                throw;
            }
            catch (IOException)
            {
                device.Reason = "TransmissionError";
                throw;
            }
            catch (Exception)
            {
                device.Reason = "UnknownError";
                throw;
            }
            finally
            {
                // Only failure paths reach this with a client still set, since success nulls it.
                client?.Dispose();
            }
        }
    }
}
