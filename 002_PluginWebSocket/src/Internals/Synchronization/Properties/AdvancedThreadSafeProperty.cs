namespace Internals.Synchronization.Properties {
    using System.Diagnostics.CodeAnalysis;
    using System.Threading;
    using Internals.Synchronization.Providers;

    internal class AdvancedThreadSafeProperty<TValue> : AdvancedThreadSafeProperty<TValue, ReaderWriterLockSlim> {

        [SuppressMessage("Design", "CA1062:Validate arguments of public methods", Justification = "No constructor to validate parameter.")]
        public AdvancedThreadSafeProperty(TValue value, bool onlySafeValue)
            : base(value, ReaderWriterLockProvider.Provider, onlySafeValue) {
        }
        public AdvancedThreadSafeProperty(TValue value)
            : base(value, ReaderWriterLockProvider.Provider) {
        }
    }
}
