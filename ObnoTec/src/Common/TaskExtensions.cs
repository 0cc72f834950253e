using System;
using System.Threading;
using System.Threading.Tasks;

namespace ObnoTec.Common
{
    public static class TaskExtensions
    {
        /// <summary>
        /// Waits for the task at most the given time; throws TimeoutException when it is not done by then.
        /// </summary>
        public static async Task WithTimeout(this Task task, int milliseconds, CancellationToken token)
        {
            if (await Task.WhenAny(task, Task.Delay(milliseconds, token)).ConfigureAwait(false) != task)
            {
                token.ThrowIfCancellationRequested();
                throw new TimeoutException();
            }
            await task.ConfigureAwait(false);
        }

        /// <summary>
        /// Gives the task's result if it comes within the given time; throws TimeoutException otherwise.
        /// </summary>
        public static async Task<T> WithTimeout<T>(this Task<T> task, int milliseconds, CancellationToken token)
        {
            await ((Task)task).WithTimeout(milliseconds, token).ConfigureAwait(false);
            return task.Result;
        }
    }
}
