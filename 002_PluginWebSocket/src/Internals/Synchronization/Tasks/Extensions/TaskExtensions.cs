namespace Internals.Synchronization.Tasks.Extensions {
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Runtime.CompilerServices;
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// Blocking waits over tasks that tell a timeout apart from completion, plus awaitables that do
    /// not resume on the captured context.
    /// </summary>
    internal static class TaskExtensions {

        // Checks a certain state on the task returning the corresponding exception.
        private static void CheckStatus(this Task task, CancellationToken token) {
            // Only called after a wait, so a task that ran to completion passes all three checks
            // and nothing is thrown.
            if (task == null) {
                throw new ArgumentNullException(nameof(task));
            }
            if (task.IsFaulted) {
                // Throws the task's AggregateException object itself, so callers see the wrapper
                // rather than the inner fault.
                throw task.Exception;
            }
            if (task.IsCanceled) {
                // The exception carries the token the caller names, which is not necessarily the
                // token that cancelled the task.
                throw new OperationCanceledException(token);
            }
        }

        /// <summary>
        ///  Waits for the task to complete execution.
        /// </summary>
        /// <param name="millisecondsTimeout">The number of milliseconds to wait, or -1 to wait indefinitely.</param>
        /// <param name="cancellationToken">The CancellationToken to observe.</param>
        /// <returns><see langword="true"/> if the task is successfully completed, or if the task is cancelled by a
        ///  CancellationToken instance that is different from <paramref name="cancellationToken"/>; otherwise
        ///  <see langword="false"/> (i.e. a timeout period has elapsed).</returns>
        /// <remarks>When this method returns <see langword="false"/>, it indicates a timeout, but in the extreme case
        ///  where the task succeeds right after the method returns, the operation will be treat as successful.</remarks>
        public static bool WaitForCompletion(this Task task, int millisecondsTimeout, CancellationToken cancellationToken) {
            if (task == null) {
                throw new ArgumentNullException(nameof(task));
            }
            // Returns before Wait is reached, so a task that already finished yields true even if
            // it faulted or was cancelled, and cancellationToken is not consulted. The
            // WaitForCompletionAndCheckStatus methods rely on CheckStatus to surface that state.
            if (task.IsCompleted) {
                return true;
            }

            try {
                // Wait returns false on timeout. It throws OperationCanceledException, which is
                // not caught here, when cancellationToken fires, and AggregateException when the
                // task itself faults or is cancelled.
                return task.Wait(millisecondsTimeout, cancellationToken);
            } catch (AggregateException ae) {
                // A task cancelled through its own token shows up as an AggregateException holding
                // exactly one TaskCanceledException. Only that shape is turned into a true return.
                bool hasCanceled = false;
                foreach (Exception ex in ae.InnerExceptions) {
                    // Any other inner exception, or a second cancellation, rethrows the original
                    // AggregateException with its stack intact.
                    if (!(ex is TaskCanceledException) || hasCanceled) {
                        throw;
                    }

                    hasCanceled = true;
                }
                if (hasCanceled) {
                    return true;
                }

                // Reached only when InnerExceptions is empty.
                throw;
            }
        }
        /// <summary>
        ///  Waits for the task to complete execution.
        /// </summary>
        /// <param name="timeout">A <see cref="TimeSpan"/> object that indicates the time to wait.</param>
        /// <param name="cancellationToken">The CancellationToken to observe.</param>
        /// <returns><see langword="true"/> if the task is successfully completed, or if the task is cancelled by a
        ///  CancellationToken instance that is different from <paramref name="cancellationToken"/>; otherwise
        ///  <see langword="false"/> (i.e. a timeout period has elapsed).</returns>
        /// <remarks>When this method returns <see langword="false"/>, it indicates a timeout, but in the extreme case
        ///  where the task succeeds right after the method returns, the operation will be treat as successful.</remarks>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", Justification = "Grabbing the parameter in the 'WaitForCompletion' method.")]
        public static bool WaitForCompletion(this Task task, TimeSpan timeout, CancellationToken cancellationToken) {
            // Timeout.InfiniteTimeSpan converts to -1, so an infinite TimeSpan still means wait
            // forever. Spans longer than int milliseconds throw OverflowException in
            // GetMilliseconds.
            return task.WaitForCompletion(timeout.GetMilliseconds(), cancellationToken);
        }
        /// <summary>
        ///  Waits for the task to complete execution.
        /// </summary>
        /// <param name="millisecondsTimeout">The number of milliseconds to wait, or -1 to wait indefinitely.</param>
        /// <returns><see langword="true"/> if the task is successfully completed, or if the task is cancelled; otherwise
        ///  <see langword="false"/> (i.e. a timeout period has elapsed).</returns>
        /// <remarks>When this method returns <see langword="false"/>, it indicates a timeout, but in the extreme case
        ///  where the task succeeds right after the method returns, the operation will be treat as successful.</remarks>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", Justification = "Grabbing the parameter in the 'WaitForCompletion' method.")]
        public static bool WaitForCompletion(this Task task, int millisecondsTimeout) {
            return task.WaitForCompletion(millisecondsTimeout, CancellationToken.None);
        }
        /// <summary>
        ///  Waits for the task to complete execution.
        /// </summary>
        /// <param name="timeout">A <see cref="TimeSpan"/> object that indicates the time to wait.</param>
        /// <returns><see langword="true"/> if the task is successfully completed, or if the task is cancelled; otherwise
        ///  <see langword="false"/> (i.e. a timeout period has elapsed).</returns>
        /// <remarks>When this method returns <see langword="false"/>, it indicates a timeout, but in the extreme case
        ///  where the task succeeds right after the method returns, the operation will be treat as successful.</remarks>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", Justification = "Grabbing the parameter in the 'WaitForCompletion' method.")]
        public static bool WaitForCompletion(this Task task, TimeSpan timeout) {
            return task.WaitForCompletion(timeout, CancellationToken.None);
        }
        /// <summary>
        ///  Waits for the task to complete execution.
        /// </summary>
        /// <param name="cancellationToken">A <see cref="CancellationToken"/> to observe.</param>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", Justification = "Grabbing the parameter in the 'WaitForCompletion' method.")]
        public static void WaitForCompletion(this Task task, CancellationToken cancellationToken) {
            // With Timeout.Infinite, Wait never returns false, so dropping the result loses
            // nothing.
            task.WaitForCompletion(Timeout.Infinite, cancellationToken);
        }
        /// <summary>
        ///  Waits for the task to complete execution.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", Justification = "Grabbing the parameter in the 'WaitForCompletion' method.")]
        public static void WaitForCompletion(this Task task) {
            task.WaitForCompletion(Timeout.Infinite, CancellationToken.None);
        }

        /// <summary>
        ///  Waits for the task to complete execution.
        /// </summary>
        /// <param name="millisecondsTimeout">The number of milliseconds to wait, or -1 to wait indefinitely.</param>
        /// <remarks>If the task succeeds this method acts the same as any of the <see cref="WaitForCompletion(Task, int,
        ///  CancellationToken)"/> methods.</remarks>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", Justification = "Grabbing the parameter in the 'WaitForCompletion' method.")]
        public static void WaitForCompletionAndThrowException(this Task task, int millisecondsTimeout, CancellationToken cancellationToken) {
            // A task cancelled by a token other than cancellationToken counts as completed and
            // raises no exception here.
            if (!task.WaitForCompletion(millisecondsTimeout, cancellationToken)) {
                throw new TimeoutException("The specified task has not completed within the specified interval.");
            }
        }
        /// <summary>
        ///  Waits for the task to complete execution.
        /// </summary>
        /// <param name="timeout">A <see cref="TimeSpan"/> object that indicates the time to wait.</param>
        /// <remarks>If the task succeeds this method acts the same as any of the <see cref="WaitForCompletion(Task,
        ///  TimeSpan, CancellationToken)"/> methods.</remarks>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", Justification = "Grabbing the parameter in the 'WaitForCompletionAndThrowException' method.")]
        public static void WaitForCompletionAndThrowException(this Task task, TimeSpan timeout, CancellationToken cancellationToken) {
            task.WaitForCompletionAndThrowException(timeout.GetMilliseconds(), cancellationToken);
        }
        /// <summary>
        ///  Waits for the task to complete execution.
        /// </summary>
        /// <param name="millisecondsTimeout">The number of milliseconds to wait, or -1 to wait indefinitely.</param>
        /// <remarks>If the task succeeds this method acts the same as any of the <see cref="WaitForCompletion(Task, int)"/>
        ///  methods.</remarks>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", Justification = "Grabbing the parameter in the 'WaitForCompletionAndThrowException' method.")]
        public static void WaitForCompletionAndThrowException(this Task task, int millisecondsTimeout) {
            task.WaitForCompletionAndThrowException(millisecondsTimeout, CancellationToken.None);
        }
        /// <summary>
        ///  Waits for the task to complete execution.
        /// </summary>
        /// <param name="timeout">A <see cref="TimeSpan"/> object that indicates the time to wait.</param>
        /// <remarks>If the task succeeds this method acts the same as any of the <see cref="WaitForCompletion(Task, TimeSpan)"/>
        ///  methods.</remarks>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", Justification = "Grabbing the parameter in the 'WaitForCompletionAndThrowException' method.")]
        public static void WaitForCompletionAndThrowException(this Task task, TimeSpan timeout) {
            task.WaitForCompletionAndThrowException(timeout.GetMilliseconds(), CancellationToken.None);
        }

        /// <summary>
        ///  Waits for the task to complete execution.
        /// </summary>
        /// <param name="millisecondsTimeout">The number of milliseconds to wait, or -1 to wait indefinitely.</param>
        /// <param name="cancellationToken">The CancellationToken to observe.</param>
        /// <param name="token">The CancellationToken that cancelled the task.</param>
        /// <remarks>If the task succeeds this method acts the same as any of the <see cref="WaitForCompletion(Task, int,
        ///  CancellationToken)"/> methods.</remarks>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", Justification = "Grabbing the parameter in the 'WaitForCompletionAndThrowException' method.")]
        public static void WaitForCompletionAndCheckStatus(this Task task, int millisecondsTimeout, CancellationToken cancellationToken, CancellationToken token) {
            // Order matters. The wait first turns a timeout into TimeoutException. CheckStatus
            // then reports the final state the wait may have hidden: a cancellation swallowed as
            // true, or a fault on a task that had already finished before the call.
            task.WaitForCompletionAndThrowException(millisecondsTimeout, cancellationToken);
            task.CheckStatus(token);
        }
        /// <summary>
        ///  Waits for the task to complete execution.
        /// </summary>
        /// <param name="timeout">A <see cref="TimeSpan"/> object that indicates the time to wait.</param>
        /// <param name="cancellationToken">The CancellationToken to observe.</param>
        /// <param name="token">The CancellationToken that cancelled the task.</param>
        /// <remarks>If the task succeeds this method acts the same as any of the <see cref="WaitForCompletion(Task, TimeSpan, 
        ///  CancellationToken)"/> methods.</remarks>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", Justification = "Grabbing the parameter in the 'WaitForCompletionAndCheckStatus' method.")]
        public static void WaitForCompletionAndCheckStatus(this Task task, TimeSpan timeout, CancellationToken cancellationToken, CancellationToken token) {
            task.WaitForCompletionAndCheckStatus(timeout.GetMilliseconds(), cancellationToken, token);
        }
        /// <summary>
        ///  Waits for the task to complete execution.
        /// </summary>
        /// <param name="millisecondsTimeout">The number of milliseconds to wait, or -1 to wait indefinitely.</param>
        /// <param name="token">The CancellationToken that cancelled the task.</param>
        /// <remarks>If the task succeeds this method acts the same as any of the <see cref="WaitForCompletion(Task, int)"/>
        ///  methods.</remarks>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", Justification = "Grabbing the parameter in the 'WaitForCompletionAndCheckStatus' method.")]
        public static void WaitForCompletionAndCheckStatus(this Task task, int millisecondsTimeout, CancellationToken token) {
            // The wait itself cannot be cancelled here. token only labels the
            // OperationCanceledException thrown if the task ends cancelled.
            task.WaitForCompletionAndCheckStatus(millisecondsTimeout, CancellationToken.None, token);
        }
        /// <summary>
        ///  Waits for the task to complete execution.
        /// </summary>
        /// <param name="timeout">A <see cref="TimeSpan"/> object that indicates the time to wait.</param>
        /// <param name="token">The CancellationToken that cancelled the task.</param>
        /// <remarks>If the task succeeds this method acts the same as any of the <see cref="WaitForCompletion(Task, TimeSpan)"/>
        ///  methods.</remarks>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", Justification = "Grabbing the parameter in the 'WaitForCompletionAndCheckStatus' method.")]
        public static void WaitForCompletionAndCheckStatus(this Task task, TimeSpan timeout, CancellationToken token) {
            task.WaitForCompletionAndCheckStatus(timeout, CancellationToken.None, token);
        }

        /// <summary>
        ///  Waits for the task to complete execution.
        /// </summary>
        /// <param name="cancellationToken">A <see cref="CancellationToken"/> to observe.</param>
        /// <param name="token">The CancellationToken that cancelled the task.</param>
        /// <remarks>If the task succeeds this method acts the same as any of the <see cref="WaitForCompletion(Task, CancellationToken)"/>
        ///  methods.</remarks>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", Justification = "Grabbing the parameter in the 'WaitForCompletionAndCheckStatus' method.")]
        public static void WaitForCompletionAndCheckStatus(this Task task, CancellationToken cancellationToken, CancellationToken token) {
            task.WaitForCompletionAndCheckStatus(Timeout.Infinite, cancellationToken, token);
        }
        /// <summary>
        ///  Waits for the task to complete execution.
        /// </summary>
        /// <param name="token">The CancellationToken that cancelled the task.</param>
        /// <remarks>If the task succeeds this method acts the same as any of the <see cref="WaitForCompletion(Task)"/>
        ///  methods.</remarks>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", Justification = "Grabbing the parameter in the 'WaitForCompletionAndCheckStatus' method.")]
        public static void WaitForCompletionAndCheckStatus(this Task task, CancellationToken token) {
            task.WaitForCompletionAndCheckStatus(Timeout.Infinite, CancellationToken.None, token);
        }

        public static ConfiguredTaskAwaitable GetAwaitable(Task task, bool continueOnCapturedContext) {
            return task.ConfigureAwait(continueOnCapturedContext);
        }
        /// <summary>
        /// Defaults to not resuming on the captured context. Methods in this library await with it
        /// and are then blocked on synchronously (see Connect), which would otherwise deadlock on a
        /// single-threaded context.
        /// </summary>
        public static ConfiguredTaskAwaitable GetAwaitable(this Task task) {
            return GetAwaitable(task, false);
        }

        public static ConfiguredTaskAwaitable<T> GetAwaitable<T>(Task<T> task, bool continueOnCapturedContext) {
            return task.ConfigureAwait(continueOnCapturedContext);
        }
        public static ConfiguredTaskAwaitable<T> GetAwaitable<T>(this Task<T> task) {
            return GetAwaitable<T>(task, false);
        }

        /// <summary>
        /// WhenAny wraps the delay so the returned task always completes successfully, even on
        /// cancellation, and awaiting it never throws. Inspect the inner task in Result to tell an
        /// elapsed delay from a cancelled one.
        /// </summary>
        public static Task<Task> Delay(TimeSpan delay, CancellationToken cancellationToken) {
            return Task.WhenAny(Task.Delay(delay, cancellationToken));
        }
        public static Task<Task> Delay(int millisecondsDelay, CancellationToken cancellationToken) {
            return Task.WhenAny(Task.Delay(millisecondsDelay, cancellationToken));
        }
        /// <summary>
        ///  Delays an asynchronous method for the specified time.
        /// </summary>
        /// <param name="cancellationToken">The CancellationToken to observe.</param>
        /// <remarks>This method will return a completed task when either an infinite time has elapsed, or the task is
        ///  cancelled.</remarks>
        public static Task Delay(CancellationToken cancellationToken) {
            // With Timeout.Infinite the delay ends only through cancellation. With
            // CancellationToken.None the returned task never completes.
            return Delay(Timeout.Infinite, cancellationToken);
        }
    }
}
