namespace Internals.Synchronization.Providers {

    internal interface IReaderWriterLockProvider {

        /// <summary>
        /// entered reports whether the lock was taken. Call the matching exit only when it is true.
        /// </summary>
        void EnterReadLock(out bool entered);
        void EnterWriteLock(out bool entered);

        void ExitReadLock();
        void ExitWriteLock();
    }
}
