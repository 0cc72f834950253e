/*
 * Gives connections a default IConnection in which reading is reported possible, writes, pings,
 * name and sync requests finish at once without doing anything, baud-rate switching reports false,
 * and ReadBytesAsync throws NotSupportedException. Subclasses override what they support and free
 * resources in the protected Dispose overload.
 */
using System;
using System.Threading.Tasks;

namespace ObnoTec.Communication
{
    public abstract class BaseReader : IConnection
    {
        public virtual Task<bool> CanReadAsync()
        {
            return Task.FromResult(true);
        }

        public virtual Task WriteBytesAsync(byte[] buffer, int offset, int count)
        {
            return Task.CompletedTask;
        }

        public virtual Task<int> ReadBytesAsync(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException();
        }

        public virtual Task<bool> SwitchBaudRateAsync()
        {
            return Task.FromResult(false);
        }

        public virtual Task PingAsync()
        {
            return Task.CompletedTask;
        }

        public virtual Task NameAsync()
        {
            return Task.CompletedTask;
        }

        public virtual Task SyncAsync()
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Standard dispose pattern: runs the overridable overload with disposing true, then
        /// suppresses finalization.
        /// </summary>
        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
        }
    }
}
