using System;
using System.Threading.Tasks;

namespace Valvavan.Infrastructure
{
    public static class TaskExtensions
    {
        /// <summary>
        /// Completes the source on the thread pool, so the awaiting code does not run inside the
        /// caller, which may hold a lock or be a Bluetooth callback.
        /// </summary>
        public static void SetResultAsync<T>(this TaskCompletionSource<T> tcs, T result)
        {
            Task.Run(() => tcs.TrySetResult(result));
        }

        public static void SetExceptionAsync<T>(this TaskCompletionSource<T> tcs, Exception ex)
        {
            Task.Run(() => tcs.TrySetException(ex));
        }

        /// <summary> Throws TimeoutException when the task has not finished in time. </summary>
        public static async Task TimeoutAfter(this Task task, int millisecondsTimeout)
        {
            if (await Task.WhenAny(task, Task.Delay(millisecondsTimeout)) != task)
                throw new TimeoutException();

            await task;
        }
    }
}
