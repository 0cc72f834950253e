/*
 * Adapts a Bluetooth LE device to the BaseReader byte-stream interface. Notifications on the
 * receive characteristic are pushed into a PacketQueue by a background handler, and reads pull
 * bytes back out of that queue with a 500 ms limit on each wait. Writes go to the write
 * characteristic without response, each bounded by a 500 ms limit. Three write semaphores are
 * taken by level: commands take level 3, string writes level 2 and byte writes level 1, so each
 * level lets one caller through at a time. InitializeBLENotificationsAsync must be awaited before
 * any notification reaches the queue, and Dispose unsubscribes, stops notifications and then
 * disconnects.
 */
using InTheHand.Bluetooth;
using ObnoTec.Common;
using System;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Channels;

namespace ObnoTec.Communication
{
    public sealed class BluetoothLEReader : BaseReader
    {
        /// <summary>
        /// Minimum gap between two NAME commands; NameAsync skips a request that comes within this
        /// second of the last one sent.
        /// </summary>
        private static readonly TimeSpan NameInterval = TimeSpan.FromSeconds(1);
        private const int WriteTimeoutMs = 500;
        private const int ReadTimeoutMs = 500;
        private const int PacketQueueSize = 102400;
        /// <summary>
        /// Serializes enqueues from overlapping notification handlers, so packets go into the queue
        /// one at a time.
        /// </summary>
        private readonly SemaphoreSlim _gattRcvSemaphore = new(1);
        /// <summary>
        /// Guards every public read. ReadStringAsync holds it and therefore reads through the
        /// private ReadBytesExactAsync: SemaphoreSlim is not reentrant, so calling ReadBytesAsync
        /// from there would wait on itself forever.
        /// </summary>
        private readonly SemaphoreSlim _readSemaphore = new(1);
        /// <summary>
        /// Write locks are always taken outermost first (level 3, then 2, then 1), and no path
        /// takes a higher level while holding a lower one, so the nesting cannot deadlock.
        /// </summary>
        private readonly SemaphoreSlim _writeSemaphoreLv1 = new(1);
        private readonly SemaphoreSlim _writeSemaphoreLv2 = new(1);
        private readonly SemaphoreSlim _writeSemaphoreLv3 = new(1);
        private readonly PacketQueue _packetQueue;
        private readonly GattCharacteristic _chaRcv;
        private readonly GattCharacteristic _chaWrt;
        private readonly GattCharacteristic _chaNam;
        private readonly CancellationToken _cancellationToken;
        /// <summary>
        /// Kept in a field so Dispose can unsubscribe the same delegate instance; a fresh lambda
        /// would not match, and the handler would stay attached.
        /// </summary>
        private readonly EventHandler<GattCharacteristicValueChangedEventArgs> _chaRcv_OnCharacteristicValueChanged;
        private readonly BluetoothDevice _bluetoothDevice;
        /// <summary>
        /// Time of the last NAME actually sent; it starts at DateTime.MinValue, so the first
        /// NameAsync always sends.
        /// </summary>
        private DateTime _lastName;

        /// <summary>
        /// Process-wide hook shared by all readers; the default discards messages, and replacing it
        /// changes logging for every instance.
        /// </summary>
        public static Action<string> Log = DefaultLog;

        public BluetoothLEReader(BluetoothDevice device, GattCharacteristic chaRcv, GattCharacteristic chaWrt, GattCharacteristic chaNam, CancellationToken cancellationToken)
        {
            _chaRcv = chaRcv;
            _chaWrt = chaWrt;
            _chaNam = chaNam;
            _cancellationToken = cancellationToken;
            _packetQueue = new PacketQueue(PacketQueueSize, cancellationToken);
            _bluetoothDevice = device;
            // Event raisers cannot await handlers, so the handler starts the async enqueue and
            // discards the task.
            _chaRcv_OnCharacteristicValueChanged = (s, a) => _ = HandleReceiveFromDevice(s, a);
            _chaRcv.CharacteristicValueChanged += _chaRcv_OnCharacteristicValueChanged;
        }

        public async Task InitializeBLENotificationsAsync()
        {
            await _chaRcv.StartNotificationsAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Completes at once without sending anything to the device.
        /// </summary>
        public override Task PingAsync()
        {
            return Task.CompletedTask;
        }

        public override async Task NameAsync()
        {
            await _writeSemaphoreLv3.WaitAsync(_cancellationToken).ConfigureAwait(false);
            try
            {
                var now = DateTime.Now;
                // Example: if the last NAME was sent at 10:00:00.0, a call at 10:00:00.6 sees 0.6
                // s and sends nothing, while a call at 10:00:01.3 sends. _lastName changes only
                // after the write returns, so a failed write lets the next call retry.
                if (now - _lastName > NameInterval)
                {
                    await WriteStringAsync("NAME").ConfigureAwait(false);
                    _lastName = now;
                }
            }
            finally
            {
                _writeSemaphoreLv3.Release();
            }
        }

        public override async Task SyncAsync()
        {
            await _writeSemaphoreLv3.WaitAsync(_cancellationToken).ConfigureAwait(false);
            try
            {
                await WriteStringAsync("SYNC").ConfigureAwait(false);
            }
            finally
            {
                _writeSemaphoreLv3.Release();
            }
        }

        public async Task WriteStringAsync(string text)
        {
            await _writeSemaphoreLv2.WaitAsync(_cancellationToken).ConfigureAwait(false);
            try
            {
                // ASCII encoding turns any non-ASCII character into '?', so only 7-bit text
                // reaches the device unchanged.
                var buffer = System.Text.Encoding.ASCII.GetBytes(text);
                await WriteBytesAsync(buffer, 0, buffer.Length).ConfigureAwait(false);
                // Logged only after the write returned, so failed writes leave no entry.
                Log($">>> sent: {text}");
            }
            finally
            {
                _writeSemaphoreLv2.Release();
            }
        }

        public async Task<string> ReadStringAsync(int length)
        {
            await _readSemaphore.WaitAsync(_cancellationToken).ConfigureAwait(false);
            try
            {
                var bytes = new byte[length];
                // Waits until exactly length bytes arrive. Each byte gets its own 500 ms limit, so
                // the whole read can take up to length × 500 ms.
                await ReadBytesExactAsync(bytes, 0, length).ConfigureAwait(false);
                var dataReceived = System.Text.Encoding.ASCII.GetString(bytes);
                Log($">>> received: {dataReceived}");
                return dataReceived;
            }
            finally
            {
                _readSemaphore.Release();
            }
        }

        public override async Task WriteBytesAsync(byte[] buffer, int offset, int count)
        {
            await _writeSemaphoreLv1.WaitAsync(_cancellationToken).ConfigureAwait(false);
            try
            {
                // Skip/Take copies the requested slice into a new array because the characteristic
                // write takes a whole array. For example, offset 2 and count 3 on a 10-byte buffer
                // sends bytes 2 to 4.
                await WriteValueToChaAsync(buffer.Skip(offset).Take(count).ToArray()).ConfigureAwait(false);
            }
            finally
            {
                _writeSemaphoreLv1.Release();
            }
        }

        public override async Task<int> ReadBytesAsync(byte[] buffer, int offset, int count)
        {
            await _readSemaphore.WaitAsync(_cancellationToken).ConfigureAwait(false);

            try
            {
                // Waits up to 500 ms for any data; a false result is reported as a
                // TimeoutException too.
                if (!await WaitToReadPacketQueueAsync().ConfigureAwait(false))
                {
                    throw new TimeoutException();
                }

                // Takes at most what is queued at this moment. With 7 bytes queued and count 4 it
                // returns 4; with 3 queued and count 10 it returns 3. Callers needing a fixed
                // length must loop.
                int toReadCount = Math.Min(_packetQueue.Count, count);
                int read = 0;

                while (toReadCount > 0)
                {
                    buffer[offset + read] = await GetByteFromPacketQueueAsync().ConfigureAwait(false);
                    toReadCount--; read++;
                }

                return read;
            }
            finally
            {
                _readSemaphore.Release();
            }
        }

        private async Task ReadBytesExactAsync(byte[] buffer, int offset, int count)
        {
            for (int i = offset; i < offset + count; ++i)
            {
                buffer[i] = await GetByteFromPacketQueueAsync().ConfigureAwait(false);
            }
        }

        private Task WriteValueToChaAsync(byte[] buffer)
        {
            // Write without response brings no acknowledgement from the device; the 500 ms limit
            // and the reader's token bound how long the call waits.
            return _chaWrt.WriteValueWithoutResponseAsync(buffer).WithTimeout(WriteTimeoutMs, _cancellationToken);
        }

        private Task<byte> GetByteFromPacketQueueAsync()
        {
            return _packetQueue.DequeueAsync().AsTask().WithTimeout(ReadTimeoutMs, _cancellationToken);
        }

        private Task<bool> WaitToReadPacketQueueAsync()
        {
            return _packetQueue.WaitToReadAsync().AsTask().WithTimeout(ReadTimeoutMs, _cancellationToken);
        }

        private async Task HandleReceiveFromDevice(object sender, GattCharacteristicValueChangedEventArgs args)
        {
            // Uses the reader's token, so once it is cancelled, incoming packets stop being
            // queued.
            await _gattRcvSemaphore.WaitAsync(_cancellationToken).ConfigureAwait(false);
            try
            {
                await _packetQueue.EnqueueAsync(args.Value).ConfigureAwait(false);
            }
            finally
            {
                _gattRcvSemaphore.Release();
            }
        }

        protected override void Dispose(bool disposing)
        {
            // Unsubscribing first keeps new packets out of the queue during teardown. Dispose
            // returns without waiting for the stop and disconnect.
            _chaRcv.CharacteristicValueChanged -= _chaRcv_OnCharacteristicValueChanged;
            // Disconnect runs after StopNotificationsAsync finishes whether or not it succeeded.
            _chaRcv.StopNotificationsAsync().ContinueWith(x => 
            {
                _bluetoothDevice.Gatt.Disconnect();
            });
        }

        private static void DefaultLog(string message)
        {
        }
    }
}
