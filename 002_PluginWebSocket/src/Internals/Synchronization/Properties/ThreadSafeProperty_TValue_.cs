namespace Internals.Synchronization.Properties {
    using Internals.Synchronization.Providers;

    internal partial class ThreadSafeProperty<TValue> : ThreadSafeProperty<TValue, IReaderWriterLockProvider> {

        public ThreadSafeProperty(TValue value, IReaderWriterLockProvider provider, bool onlySafeValue)
            : base(value, provider, onlySafeValue) {
        }
        public ThreadSafeProperty(TValue value, IReaderWriterLockProvider provider)
            : base(value, provider) {
        }
        public ThreadSafeProperty(TValue value, bool readerWriter, bool onlySafeValue)
            : this(value, readerWriter ? ReaderWriterLockProvider.Provider : MonitoredLockProvider.Provider, onlySafeValue) {
        }
        public ThreadSafeProperty(TValue value, bool readerWriter)
            : this(value, readerWriter, false) {
        }
        public ThreadSafeProperty(TValue value)
            : this(value, false) {
        }
    }
}
