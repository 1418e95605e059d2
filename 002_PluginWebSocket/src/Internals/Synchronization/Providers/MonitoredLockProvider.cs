namespace Internals.Synchronization.Providers {
    using System.Diagnostics;
    using System.Diagnostics.CodeAnalysis;
    using System.Threading;

    internal sealed class MonitoredLockProvider : ExclusiveLockProvider {

        #region Instance variable declaration.

        /// <summary>
        ///  Object used to grab the lock.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly object _exclusiveLock = new object();

        #endregion

        /// <summary>
        /// Every access builds a new provider with its own lock, so keep the returned instance; two
        /// accesses never share a lock.
        /// </summary>
        public static IReaderWriterLockProvider Provider {
            get {
                return new MonitoredLockProvider();
            }
        }

        private MonitoredLockProvider() {
        }

        protected override void AcquireLock(out bool acquired) {
            // Monitor.Enter requires lockTaken to be false on entry, and sets it true only once
            // the lock is held.
            acquired = false;
            Monitor.Enter(this._exclusiveLock, ref acquired);
        }
        protected override void ReleaseLock() {
            Monitor.Exit(this._exclusiveLock);
        }
    }
}
