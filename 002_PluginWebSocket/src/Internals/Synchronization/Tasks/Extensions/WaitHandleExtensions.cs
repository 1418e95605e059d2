namespace Internals.Synchronization.Tasks.Extensions {
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Threading;
    using System.Threading.Tasks;

    internal static class WaitHandleExtensions {

        private static void SetResult(object state, bool timedOut) {
            TaskCompletionSource<bool> tcs = (TaskCompletionSource<bool>)state;
            // TrySet lets the wait callback and the cancellation callback race, and whichever
            // fires first decides the result. A timeout yields false.
            tcs.TrySetResult(!timedOut);
        }
        private static void SetCanceled(object state) {
            TaskCompletionSource<bool> tcs = (TaskCompletionSource<bool>)state;
            tcs.TrySetCanceled();
        }

        [SuppressMessage("Design", "CA1062:Validate arguments of public methods", Justification = "Grabbing parameter in a private method.")]
        public static async Task<bool> WaitOneAsync(this WaitHandle waitHandle, int millisecondsTimeout, CancellationToken cancellationToken) {
            if (waitHandle == null) {
                throw new ArgumentNullException(nameof(waitHandle));
            }
            // Checked before registering the wait, so an already cancelled token never occupies a
            // thread-pool wait.
            cancellationToken.ThrowIfCancellationRequested();

            var tcs = new TaskCompletionSource<bool>();
            // executeOnlyOnce is true, so the callback runs at most once, on signal or on timeout.
            RegisteredWaitHandle handle = ThreadPool.RegisterWaitForSingleObject(waitHandle, SetResult, tcs, millisecondsTimeout, true);

            try {
                using (cancellationToken.Register(SetCanceled, tcs)) {
                    return await TaskExtensions.GetAwaitable(tcs.Task);
                }
            }
            finally {
                // Releases the thread-pool registration on every path, including cancellation,
                // where the wait callback never fired.
                handle?.Unregister(null);
            }
        }
        public static Task<bool> WaitOneAsync(this WaitHandle waitHandle, CancellationToken cancellationToken) {
            return waitHandle.WaitOneAsync(Timeout.Infinite, cancellationToken);
        }
        public static async Task<bool> WaitOneAsync(this WaitHandle waitHandle, int millisecondsTimeout) {
            if (waitHandle == null) {
                throw new ArgumentNullException(nameof(waitHandle));
            }

            var tcs = new TaskCompletionSource<bool>();
            RegisteredWaitHandle handle = ThreadPool.RegisterWaitForSingleObject(waitHandle, SetResult, tcs, millisecondsTimeout, true);

            try {
                return await TaskExtensions.GetAwaitable(tcs.Task);
            }
            finally {
                handle?.Unregister(null);
            }
        }
        public static Task<bool> WaitOneAsync(this WaitHandle waitHandle) {
            return waitHandle.WaitOneAsync(Timeout.Infinite);
        }
    }
}
