namespace Internals.Synchronization {
    using System;
    using System.Diagnostics;
    using System.Diagnostics.CodeAnalysis;
    using System.Threading;

    internal sealed class CriticalSection : IDisposable {

        #region Instance variable declaration.

        /// <summary>
        ///  This object synchronizes the concurrent access to variables in this class.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly ManualResetEvent _unlockedEvent = new ManualResetEvent(true);

        /// <summary>
        ///  This <see cref="object"/> object synchronizes the access to <see cref="_unlockedEvent"/> disposing
        ///  process and the acquisition and release of lock on this resource.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly object _isDisposedLock = new object();

        /// <summary>
        ///  This <see cref="int"/> value indicates how many times the critical section has been entered.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private int _count;

        /// <summary>
        ///  This <see cref="bool"/> value indicates whether the critical section object has been disposed.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private bool _isDisposed;

        #endregion

        public WaitHandle WaitHandle {
            get {
                return this._unlockedEvent;
            }
        }
        public bool IsLocked {
            get {
                return this._count > 0;
            }
        }

        private void Enter() {
            lock (this._isDisposedLock) {
                lock (this._unlockedEvent) {
                    if (Interlocked.Increment(ref this._count) == 1) {
                        this._unlockedEvent.Reset();
                    }
                }
            }
        }
        private void Exit() {
            lock (this._unlockedEvent) {
                if (Interlocked.Decrement(ref this._count) == 0) {
                    this._unlockedEvent.Set();
                }
            }
        }

        public bool WaitForUnlock() {
            return this._unlockedEvent.WaitOne();
        }
        public bool WaitForUnlock(int millisecondsTimeout) {
            return this._unlockedEvent.WaitOne(millisecondsTimeout);
        }
        public bool WaitForUnlock(TimeSpan timeout) {
            return this._unlockedEvent.WaitOne(timeout);
        }

        private void Dispose(bool disposing) {
            lock (this._isDisposedLock) {
                if (!this._isDisposed) {
                    if (disposing) {
                        this._unlockedEvent.WaitOne();
                        this._unlockedEvent.Dispose();
                    }

                    this._isDisposed = true;
                }
            }
        }
        public void Dispose() {
            this.Dispose(true);
        }

        #region Nested classes.

        public sealed class ScopedLock : IDisposable {

            #region Instance variable declaration.

            /// <summary>
            ///  The critical section object that has been locked.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            private readonly CriticalSection _criticalSection;

            /// <summary>
            ///  This <see cref="object"/> object synchronizes the access to <see cref="_isDisposed"/> variable.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            private readonly object _isDisposedLock = new object();

            /// <summary>
            ///  This <see cref="bool"/> value indicates whether this object has already been disposed.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            private bool _isDisposed;

            #endregion

            public ScopedLock(CriticalSection criticalSection) {
                this._criticalSection = criticalSection ?? throw new ArgumentNullException(nameof(criticalSection));
                this._criticalSection.Enter();
            }

            void IDisposable.Dispose() {
                lock (this._isDisposedLock) {
                    if (!this._isDisposed) {
                        this._criticalSection.Exit();
                        this._isDisposed = true;
                    }
                }
            }
        }

        #endregion
    }
}
