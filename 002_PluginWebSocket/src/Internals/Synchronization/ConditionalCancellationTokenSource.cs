namespace Internals.Synchronization {
    using System;
    using System.Diagnostics;
    using System.Diagnostics.CodeAnalysis;
    using System.Threading;
    using System.Threading.Tasks;
    using Internals.Synchronization.Tasks.Extensions;

    internal class ConditionalCancellationTokenSource<T> : CancellationTokenSource {

        #region Private variable declaration.

        /// <summary>
        ///  This <see cref="Task"/> object verifies the cancellation condition.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly Task _checkConditionTask;

        /// <summary>
        ///  This <see cref="object"/> object synchronizes the access to the underlying <see cref="CancellationTokenSource"/>
        ///  object.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly object _cancellationTokenSourceLock = new object();

        /// <summary>
        ///  The underling <see cref="CancellationTokenSource"/> object.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();

        /// <summary>
        ///  This <see cref="bool"/> value indicates whether this object has already been disposed.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private bool _isDisposed;

        /// <summary>
        ///  This <see cref="object"/> object synchronizes the access to <see cref="_isDisposed"/> variable.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly object _isDisposedLock = new object();

        #endregion

        [SuppressMessage("Design", "CA1062:Validate arguments of public methods", Justification = "No need to grab the condition also.")]
        public ConditionalCancellationTokenSource(Func<T, bool> condition, T state, TimeSpan timeout) {
            if (condition == null) {
                throw new ArgumentNullException(nameof(condition));
            }

            this._checkConditionTask = this.CheckConditionAsync(condition, state, timeout);
        }

        private async Task CheckConditionAsync(Func<T, bool> condition, T state, TimeSpan timeout) {
            CancellationTokenSource cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(this.Token, this._cancellationTokenSource.Token);
            using (cancellationTokenSource) {
                CancellationToken token = cancellationTokenSource.Token;

                while (!this.ExecuteCondition(condition, state)) {
                    if ((await Tasks.Extensions.TaskExtensions.GetAwaitable<Task>(Tasks.Extensions.TaskExtensions.Delay(timeout, token))).IsCanceled) {
                        break;
                    }
                }
            }

            lock (this._cancellationTokenSourceLock) {
                if (!this._isDisposed) {
                    this.Cancel();
                }
            }
        }

        [SuppressMessage("Design", "CA1062:Validate arguments of public methods", Justification = "Grabbing the parameter in the 'CheckConditionAsync' method.")]
        private bool ExecuteCondition(Func<T, bool> condition, T state) {
            return this.IsCancellationRequested || this._cancellationTokenSource.IsCancellationRequested || condition.Invoke(state);
        }

        protected override void Dispose(bool disposing) {
            lock (this._isDisposedLock) {
                if (!this._isDisposed) {
                    if (disposing) {
                        this._cancellationTokenSource.Cancel();

                        this._checkConditionTask.WaitForCompletion();   // This sync. call avoids 'CheckConditionAsync' accessing the cancellation token source after being disposed.

                        this._cancellationTokenSource.Dispose();
                    }

                    lock (this._cancellationTokenSourceLock) {
                        this._isDisposed = true;
                        base.Dispose(disposing);
                    }
                }
            }
        }
    }
}
