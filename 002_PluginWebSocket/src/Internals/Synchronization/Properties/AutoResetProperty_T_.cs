namespace Internals.Synchronization.Properties {
    using System.Diagnostics;
    using System.Diagnostics.CodeAnalysis;

    /// <summary>
    /// Holds a value that is handed out at most once per SetValue. After GetValue consumes it,
    /// readers get the default until the next SetValue. All state is read and written under
    /// _valueLock.
    /// </summary>
    internal class AutoResetProperty<T> {

        #region Instance variable declaration.

        /// <summary>
        ///  Object used to grab the lock.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly object _valueLock = new object();

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private T _value;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly T _defaultValue;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private bool _isAvailable;

        #endregion

        /// <summary>
        ///  Gets the value of this <see cref="AutoResetProperty{T}"/> while avoiding retrieving of the same value more than
        ///  once.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate", Justification = "The property method is prohibited.")]
        private T Value {
            // Peeks without consuming: unlike GetValue, this leaves the value available.
            get {
                lock (this._valueLock) {
                    if (this._isAvailable) {
                        return this._value;
                    }

                    return this._defaultValue;
                }
            }
        }
        /// <summary>
        ///  Gets the default value used by this <see cref="AutoResetProperty{T}"/>.
        /// </summary>
        public T DefaultValue {
            get {
                return this._defaultValue;
            }
        }
        /// <summary>
        ///  Gets whether this <see cref="AutoResetProperty{T}"/> is storing a value that has not retrieved yet.
        /// </summary>
        public bool IsAvailable {
            get {
                lock (this._valueLock) {
                    return this._isAvailable;
                }
            }
        }
        /// <summary>
        ///  Gets whether <see cref="SetValue(T)"/> is supported by this <see cref="AutoResetProperty{T}"/>.
        /// </summary>
        public virtual bool IsReadOnly {
            get {
                return false;
            }
        }

        private AutoResetProperty(T value, T defaultValue, bool isAvailable) {
            this._value = value;
            this._defaultValue = defaultValue;
            this._isAvailable = isAvailable;
        }
        public AutoResetProperty(T value, T defaultValue)
            : this(value, defaultValue, true) {
        }
        /// <summary>
        /// Starts with nothing available, so the first GetValue already returns defaultValue.
        /// </summary>
        public AutoResetProperty(T defaultValue)
            : this(defaultValue, defaultValue, false) {
        }
        public AutoResetProperty()
            : this(default(T)) {
        }

        [SuppressMessage("Microsoft.Performance", "CA1822:MarkMembersAsStatic", Justification = "This class needs an instance of itself in order to consume its underlying value.")]
        public static implicit operator T(AutoResetProperty<T> value) {
            return value.GetValue();
        }

        /// <summary>
        ///  Gets the value of this <see cref="AutoResetProperty{T}"/> while avoiding retrieving of the same value more than
        ///  once.
        /// </summary>
        public T GetValue() {
            lock (this._valueLock) {
                if (this._isAvailable) {
                    // Clearing the flag inside the same lock means only one of several concurrent
                    // callers receives the value.
                    this._isAvailable = false;
                    return this._value;
                }

                return this._defaultValue;
            }
        }
        /// <summary>
        ///  Sets the value of this <see cref="AutoResetProperty{T}"/>.
        /// </summary>
        public virtual void SetValue(T value) {
            lock (this._valueLock) {
                this._value = value;
                this._isAvailable = true;
            }
        }
        /// <summary>
        ///  Resets the value state of this <see cref="AutoResetProperty{T}"/>, but does not reset its value.
        /// </summary>
        public virtual void Reset() {
            lock (this._valueLock) {
                this._isAvailable = false;
            }
        }
    }
}
