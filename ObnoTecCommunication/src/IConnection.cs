using System;
using System.Threading.Tasks;

namespace ObnoTec.Communication
{
    /// <summary>
    /// Describes a connection and its interactions.
    /// Handles reading and writing.
    /// </summary>
    public interface IConnection : IDisposable
    {
        /// <summary>
        /// Reports whether the connection can currently be read from.
        /// </summary>
        Task<bool> CanReadAsync();

        Task WriteBytesAsync(byte[] buffer, int offset, int count);

        Task<int> ReadBytesAsync(byte[] buffer, int offset, int count);

        /// <summary>
        /// Returns whether the baud rate switch took place.
        /// </summary>
        Task<bool> SwitchBaudRateAsync();

        Task PingAsync();

        Task NameAsync();

        Task SyncAsync();
    }
}
