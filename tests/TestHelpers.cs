using ObnoTec.Communication;
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace ObnoTec.Tests
{
    internal static class TestHelpers
    {
        /// <summary>
        /// Waits at most the given time for the condition; gives whether it holds.
        /// </summary>
        public static bool WaitFor(Func<bool> condition, int milliseconds = 10000)
        {
            var watch = Stopwatch.StartNew();
            while (!condition() && watch.ElapsedMilliseconds < milliseconds)
                Thread.Sleep(20);
            return condition();
        }

        /// <summary>
        /// Reads from the connection until count bytes have come.
        /// </summary>
        public static async Task<byte[]> ReadAsync(IConnection connection, int count)
        {
            var buffer = new byte[count];
            for (int read = 0; read < count;)
                read += await connection.ReadBytesAsync(buffer, read, count - read);
            return buffer;
        }
    }
}
