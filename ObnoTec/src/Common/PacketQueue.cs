using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace ObnoTec.Common
{
    /// <summary>
    /// Bounded queue of received bytes: packets go in whole and come out byte by byte.
    /// </summary>
    public class PacketQueue
    {
        private readonly Channel<byte> channel;
        private readonly CancellationToken token;

        public PacketQueue(int capacity, CancellationToken token)
        {
            channel = Channel.CreateBounded<byte>(capacity);
            this.token = token;
        }

        /// <summary>
        /// Bytes waiting to be read.
        /// </summary>
        public int Count => channel.Reader.Count;

        /// <summary>
        /// Adds each byte of the packet, waiting while the queue is full.
        /// </summary>
        public async Task EnqueueAsync(byte[] packet)
        {
            foreach (var value in packet)
                await channel.Writer.WriteAsync(value, token).ConfigureAwait(false);
        }

        public ValueTask<byte> DequeueAsync()
        {
            return channel.Reader.ReadAsync(token);
        }

        public ValueTask<bool> WaitToReadAsync()
        {
            return channel.Reader.WaitToReadAsync(token);
        }
    }
}
