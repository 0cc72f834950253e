using System;
using System.Threading;
using System.Threading.Tasks;

namespace ObnoTec.Common.Helpers
{
    public static class TaskHelper
    {
        /// <summary>
        /// Runs the call with a token that is cancelled at the timeout. On a timeout it throws
        /// TimeoutException when throwOnTimeout is set, and returns otherwise.
        /// </summary>
        public static Task ExecuteWithTimeoutAsync(Func<CancellationToken, Task> action, TimeSpan timeout, bool throwOnTimeout)
        {
            return ExecuteWithTimeoutAsync<object>(async ct =>
            {
                await action(ct).ConfigureAwait(false);
                return null;
            }, timeout, throwOnTimeout);
        }

        /// <summary>
        /// Runs the call with a token that is cancelled at the timeout. On a timeout it throws
        /// TimeoutException when throwOnTimeout is set, and gives default otherwise.
        /// </summary>
        public static async Task<T> ExecuteWithTimeoutAsync<T>(Func<CancellationToken, Task<T>> action, TimeSpan timeout, bool throwOnTimeout)
        {
            using (var source = new CancellationTokenSource(timeout))
            {
                var task = action(source.Token);
                if (await Task.WhenAny(task, Task.Delay(Timeout.Infinite, source.Token)).ConfigureAwait(false) == task)
                    return await task.ConfigureAwait(false);
                if (throwOnTimeout)
                    throw new TimeoutException();
                return default;
            }
        }
    }
}
