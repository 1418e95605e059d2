namespace Internals.Synchronization.Providers {
    using System;
    using System.Diagnostics;
    using System.Diagnostics.CodeAnalysis;
    using System.Threading;

    internal sealed class ReaderWriterLockProvider : IAdvancedReaderWriterLockProvider<ReaderWriterLockSlim>, IDisposable {

        #region Instance variable declaration.

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly ReaderWriterLockSlim _readerWriterLock = new ReaderWriterLockSlim();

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

        /// <summary>
        /// Every access creates a separate ReaderWriterLockSlim, so callers must keep and share the
        /// returned instance.
        /// </summary>
        public static ReaderWriterLockProvider Provider {
            get {
                return new ReaderWriterLockProvider();
            }
        }

        /// <summary>
        /// The lock can only be reached through the interface, because this is implemented
        /// explicitly.
        /// </summary>
        ReaderWriterLockSlim IAdvancedReaderWriterLockProvider<ReaderWriterLockSlim>.Lock {
            get {
                return this._readerWriterLock;
            }
        }

        private ReaderWriterLockProvider() {
        }

        void IReaderWriterLockProvider.EnterReadLock(out bool entered) {
            // EnterReadLock returns only once the lock is held and otherwise throws, so entered is
            // never set on failure. The default ReaderWriterLockSlim rejects recursive entry on
            // the same thread.
            this._readerWriterLock.EnterReadLock();
            entered = true;
        }
        void IReaderWriterLockProvider.EnterWriteLock(out bool entered) {
            this._readerWriterLock.EnterWriteLock();
            entered = true;
        }

        void IReaderWriterLockProvider.ExitReadLock() {
            this._readerWriterLock.ExitReadLock();
        }
        void IReaderWriterLockProvider.ExitWriteLock() {
            this._readerWriterLock.ExitWriteLock();
        }

        public void Dispose() {
            // The flag is checked and set under its own lock, so repeated or concurrent calls
            // dispose the lock once. If the lock's Dispose throws, the flag stays false and a
            // later call retries.
            lock (this._isDisposedLock) {
                if (!this._isDisposed) {
                    this._readerWriterLock.Dispose();
                }

                this._isDisposed = true;
            }
        }
    }
}
