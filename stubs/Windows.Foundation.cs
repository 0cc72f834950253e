// Stand-in for the Windows Runtime's async operations and events (no Windows SDK contracts for
// net48 here): what awaiting, AsTask and the advertisement watcher's event need.
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace Windows.Foundation
{
    public interface IAsyncOperation<TResult>
    {
        Task<TResult> AsTask();

        TaskAwaiter<TResult> GetAwaiter();
    }

    internal sealed class AsyncOperation<TResult> : IAsyncOperation<TResult>
    {
        private readonly Task<TResult> task;

        public AsyncOperation(TResult result)
        {
            task = Task.FromResult(result);
        }

        public Task<TResult> AsTask() => task;

        public TaskAwaiter<TResult> GetAwaiter() => task.GetAwaiter();
    }

    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
}
