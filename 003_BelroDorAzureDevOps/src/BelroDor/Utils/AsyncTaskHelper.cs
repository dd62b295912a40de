using System;
using System.Threading;
using System.Threading.Tasks;

namespace BelroDor.Utils
{
    static class AsyncTaskHelper
    {
        /// <summary>
        /// Races the started task against the timeout; the token handed to the task fires on either
        /// caller cancellation or timeout. On timeout it returns default when silent, else throws
        /// TimeoutException.
        /// </summary>
        public static async Task<TResult> CancelAfterAsync<TResult>(Func<CancellationToken, Task<TResult>> startTask, TimeSpan timeout, CancellationToken cancellationToken, bool silent = false)
        {
            using var timeoutCancellation = new CancellationTokenSource();
            using var combinedCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeoutCancellation.Token);

            // Started before the delay so the timeout is counted from the moment the operation is
            // already running.
            var originalTask = startTask(combinedCancellation.Token);
            var delay = Task.Delay(timeout, timeoutCancellation.Token);
            var completedTask = await Task.WhenAny(originalTask, delay);

            // Cancel timeout to stop either task:
            // - Either the original task completed, so we need to cancel the delay task.
            // - Or the timeout expired, so we need to cancel the original task.
            timeoutCancellation.Cancel();

            // When the original task wins, awaiting it rethrows its own exception or cancellation
            // rather than wrapping it.
            if (completedTask == originalTask)
            {
                // original task completed
                return await originalTask;
            }

            if (silent)
            {
                return default(TResult);
            }
            else
            {
                throw new TimeoutException();
            }
        }
    }
}
