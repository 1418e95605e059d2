namespace Internals.AsyncLocks.Extensions
{
    using System;
    using System.Threading;
    using System.Threading.Tasks;
    using Microsoft.VisualStudio.Threading;

    internal static class AsyncReaderWriterLockExtensions
    {

        #region Types

        private enum LockType
        {
            Read,
            Upgradeable,
            Write
        }

        #endregion

        #region Methods

        private static async Task<IDisposable> LockAsync(this AsyncReaderWriterLock readerWriterLock, LockType type, CancellationToken cancellationToken)
        {
            if (readerWriterLock == null) throw new ArgumentNullException(nameof(readerWriterLock));
            switch (type)
            {
                case LockType.Read:
                    var readReleaser = await readerWriterLock.ReadLockAsync(cancellationToken);
                    return readReleaser;
                case LockType.Upgradeable:
                    var upgradeableReleaser = await readerWriterLock.UpgradeableReadLockAsync(cancellationToken);
                    return upgradeableReleaser;
                case LockType.Write:
                    var writeReleaser = await readerWriterLock.WriteLockAsync(cancellationToken);
                    return writeReleaser;
                default: throw new ArgumentException("Unknown lock type: " + type, nameof(type));
            }
        }

        private static IDisposable Lock(this AsyncReaderWriterLock readerWriterLock, LockType type, CancellationToken cancellationToken)
        {
            var task = LockAsync(readerWriterLock, type, cancellationToken);
            return task.Result;
        }

        public static IDisposable ReadLock(this AsyncReaderWriterLock readerWriterLock, CancellationToken cancellationToken = default)
        {
            return Lock(readerWriterLock, LockType.Read, cancellationToken);
        }

        public static IDisposable UpgradeableLock(this AsyncReaderWriterLock readerWriterLock, CancellationToken cancellationToken = default)
        {
            return Lock(readerWriterLock, LockType.Upgradeable, cancellationToken);
        }

        public static IDisposable WriteLock(this AsyncReaderWriterLock readerWriterLock, CancellationToken cancellationToken = default)
        {
            return Lock(readerWriterLock, LockType.Write, cancellationToken);
        }

        #endregion
    }
}
