namespace Internals.Synchronization.Properties {
    using Internals.Synchronization.Providers;

    internal class AdvancedThreadSafeProperty<TValue, TLock> : ThreadSafeProperty<TValue, IAdvancedReaderWriterLockProvider<TLock>>, IAdvancedThreadSafeProperty<TValue, TLock> {

        /// <summary>
        /// Returns the provider's own lock instance, so callers can lock on the same object the
        /// provider uses for this property.
        /// </summary>
        public TLock ValueLock {
            get {
                return this._provider.Lock;
            }
        }

        public AdvancedThreadSafeProperty(TValue value, IAdvancedReaderWriterLockProvider<TLock> provider, bool onlySafeValue)
            : base(value, provider, onlySafeValue) {
        }
        public AdvancedThreadSafeProperty(TValue value, IAdvancedReaderWriterLockProvider<TLock> provider)
            : base(value, provider) {
        }
    }
}
