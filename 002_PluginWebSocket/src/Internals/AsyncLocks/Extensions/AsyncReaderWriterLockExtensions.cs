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
                    return await readerWriterLock.ReadLockAsync(cancellationToken);
                case LockType.Upgradeable:
                    return await readerWriterLock.UpgradeableReadLockAsync(cancellationToken);
                case LockType.Write:
                    return await readerWriterLock.WriteLockAsync(cancellationToken);
                default: throw new ArgumentException("Unknown lock type: " + type, nameof(type));
            }
        }

        private static IDisposable Lock(this AsyncReaderWriterLock readerWriterLock, LockType type, CancellationToken cancellationToken)
        {
            return LockAsync(readerWriterLock, type, cancellationToken).Result;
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
