namespace Internals.Synchronization {
    using System;
    using System.Threading;

    internal class Slow<T> : Lazy<T>, ISlow<T> {

        T ISlow<T>.Value {
            get {
                return this.Value;
            }
        }

        public Slow()
            : base() {
        }
        public Slow(bool isThreadSafe)
            : base(isThreadSafe) {
        }
        public Slow(Func<T> valueFactory)
            : base(valueFactory) {
        }
        public Slow(LazyThreadSafetyMode mode)
            : base(mode) {
        }
        public Slow(Func<T> valueFactory, bool isThreadSafe)
            : base(valueFactory, isThreadSafe) {
        }
        public Slow(Func<T> valueFactory, LazyThreadSafetyMode mode)
            : base(valueFactory, mode) {
        }
    }
}
