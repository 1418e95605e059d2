namespace Internals.Synchronization.Properties {
    using System;

    internal class SingleResetProperty<T> : AutoResetProperty<T> {

        public sealed override bool IsReadOnly {
            get {
                return true;
            }
        }

        public SingleResetProperty(T value, T defaultValue)
            : base(value, defaultValue) {
        }

        /// <summary>
        /// This always throws, so the value given at construction is consumed only once. The
        /// inherited Reset can still discard it early.
        /// </summary>
        public sealed override void SetValue(T value) {
            throw new InvalidOperationException(FormattableString.Invariant($"Cannot set the value of a read-only auto reset property."));
        }
    }
}
