namespace Internals.Synchronization.Providers {

    /// <summary>
    /// Maps both read and write locking onto one exclusive lock, so readers also block each other.
    /// Subclasses supply only acquire and release.
    /// </summary>
    internal abstract class ExclusiveLockProvider : IReaderWriterLockProvider {

        void IReaderWriterLockProvider.EnterReadLock(out bool entered) {
            this.AcquireLock(out entered);
        }
        void IReaderWriterLockProvider.EnterWriteLock(out bool entered) {
            this.AcquireLock(out entered);
        }

        void IReaderWriterLockProvider.ExitReadLock() {
            this.ReleaseLock();
        }
        void IReaderWriterLockProvider.ExitWriteLock() {
            this.ReleaseLock();
        }

        protected abstract void AcquireLock(out bool acquired);
        protected abstract void ReleaseLock();
    }
}
