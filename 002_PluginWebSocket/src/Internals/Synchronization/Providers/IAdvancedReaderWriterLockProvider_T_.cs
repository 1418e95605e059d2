namespace Internals.Synchronization.Providers {

    internal interface IAdvancedReaderWriterLockProvider<T> : IReaderWriterLockProvider {
      
        /// <summary>
        ///  Gets the underlying lock.
        /// </summary>
        T Lock {
            get;
        }
    }
}
