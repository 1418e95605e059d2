namespace Internals.Synchronization.Properties {

    /// <summary>
    ///  Serves as an abstraction over various locking mechanics.
    /// </summary>
    /// <typeparam name="T">The type of the value.</typeparam>
    /// <typeparam name="TLock">The type of the lock used.</typeparam>
    internal interface IAdvancedThreadSafeProperty<T, TLock> : IThreadSafeProperty<T> {
        /// <summary>
        ///  Gets the lock key that is used to synchronize operations.
        /// </summary>
        TLock ValueLock { get; }
    }
}
