namespace Internals.Synchronization.Properties {
    internal sealed class FirstResetProperty : SingleResetProperty<bool> {
        /// <summary>
        /// The first read yields value and later reads yield !value, e.g. true, then false.
        /// </summary>
        public FirstResetProperty(bool value)
            : base(value, !value) {
        }
        public FirstResetProperty()
            : this(true) {
        }
    }
}
