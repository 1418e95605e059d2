namespace Internals.Synchronization.Properties {
    using System;
    using System.Diagnostics;
    using System.Diagnostics.CodeAnalysis;
    using Internals.Synchronization.Providers;

    [DebuggerDisplay("Value = {_value}")]
    internal class ThreadSafeProperty<TValue, TProvider> : IThreadSafeProperty<TValue>, IDisposable
        where TProvider : IReaderWriterLockProvider {

        #region Instance variable declaration.

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly bool _onlySafeValue;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal readonly TProvider _provider;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private TValue _value;

        /// <summary>
        ///  This <see cref="object"/> object synchronizes the access to <see cref="_isDisposed"/> variable.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly object _isDisposedLock = new object();

        /// <summary>
        ///  This <see cref="bool"/> value indicates whether this object has already been disposed.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private bool _isDisposed;

        #endregion

        public bool OnlySafeValue {
            get {
                return this._onlySafeValue;
            }
        }
        public TValue SafeValue {
            get {
                bool locked = false;
                try {
                    this._provider.EnterReadLock(out locked);

                    return this._value;
                }
                finally {
                    if (locked) {
                        this._provider.ExitReadLock();
                    }
                }
            }
            set {
                bool locked = false;
                try {
                    this._provider.EnterWriteLock(out locked);

                    this._value = value;
                }
                finally {
                    if (locked) {
                        this._provider.ExitWriteLock();
                    }
                }
            }
        }
        public TValue UnsafeValue {
            get {
                if (this._onlySafeValue) {
                    throw new InvalidOperationException("Getting the value of the property is only allowed through the thread-safe property.");
                }

                return this._value;
            }
            set {
                if (this._onlySafeValue) {
                    throw new InvalidOperationException("Setting the value of the property is only allowed through the thread-safe property.");
                }

                this._value = value;
            }
        }

        [SuppressMessage("Design", "CA1062:Validate arguments of public methods", Justification = "Grabbing the parameter.")]
        public ThreadSafeProperty(TValue value, TProvider provider, bool onlySafeValue) {
            this._value = value;
            if (provider == null) {
                throw new ArgumentNullException(nameof(provider));
            }
            this._provider = provider;
            this._onlySafeValue = onlySafeValue;
        }
        public ThreadSafeProperty(TValue value, TProvider provider)
            : this(value, provider, false) {
        }

        public static implicit operator TValue(ThreadSafeProperty<TValue, TProvider> property) {
            return property.SafeValue;
        }

        protected virtual void Dispose(bool disposing) {
            lock (this._isDisposedLock) {
                if (!this._isDisposed) {
                    if (disposing) {
                        (this._provider as IDisposable)?.Dispose();
                    }
                }

                this._isDisposed = true;
            }
        }

        public void Dispose() {
            this.Dispose(true);
        }
    }
}
