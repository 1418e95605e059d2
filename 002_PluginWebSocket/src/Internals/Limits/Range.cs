namespace Internals.Limits
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Diagnostics;

    internal struct Range<T> : IContainer<IRange<T>>, IEquatable<Range<T>>, IIterable<T>, IIterable, ILimitable<T>, IRange<T>
    {
#region Fields

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly IComparer<T> _comparer;

#endregion
#region Properties

        public T Minimum { get; }

        public T Maximum { get; }

        public RangeModes RangeModes { get; }

#endregion
#region Constructors

        public Range(T minimum, T maximum, RangeModes rangeModes, IComparer<T> comparer)
        {
            _comparer = comparer ?? throw new ArgumentNullException(nameof(comparer));
            if (_comparer.Compare(minimum, maximum) > 0)
            {
                throw new ArgumentOutOfRangeException(nameof(minimum) + " and " + nameof(maximum), $"{minimum} and {maximum}", "The minimum value must be less than or equal to the maximum value of the range.");
            }
            Minimum = minimum;
            Maximum = maximum;
            RangeModes = rangeModes;
        }

        public Range(T minimum, T maximum, RangeModes rangeModes) : this(minimum, maximum, rangeModes, Comparer<T>.Default)
        {

        }

        public Range(T minimum, T maximum, IComparer<T> comparer) : this(minimum, maximum, RangeModes.InclusiveMinMax, comparer)
        {

        }
        public Range(T minimum, T maximum) : this(minimum, maximum, RangeModes.InclusiveMinMax, Comparer<T>.Default)
        {

        }

#endregion
#region Methods

        public bool Contains(IRange<T> value)
        {
            if (value == null) throw new ArgumentNullException(nameof(value));
            var c = _comparer.Compare(Minimum, value.Minimum);
            if (c > 0 || c == 0 && RangeModes.HasFlag(RangeModes.ExclusiveMinimum) && !value.RangeModes.HasFlag(RangeModes.ExclusiveMinimum)) return false;
            c = _comparer.Compare(Maximum, value.Maximum);
            if (c < 0 || c == 0 && RangeModes.HasFlag(RangeModes.ExclusiveMaximum) && !value.RangeModes.HasFlag(RangeModes.ExclusiveMaximum)) return false;
            return true;
        }

        public bool IsInside(T value)
        {
            var c = _comparer.Compare(Minimum, value);
            if (c > 0 || c == 0 && RangeModes.HasFlag(RangeModes.ExclusiveMinimum)) return false;
            c = _comparer.Compare(Maximum, value);
            if (c < 0 || c == 0 && RangeModes.HasFlag(RangeModes.ExclusiveMaximum)) return false;
            return true;
        }

        public bool Equals(Range<T> other)
        {
            return Equals(_comparer, other._comparer) && Equals(_comparer.Compare(Minimum, other.Minimum), 0) && Equals(_comparer.Compare(Maximum, other.Maximum), 0) && Equals(RangeModes, other.RangeModes);
        }

        public override string ToString()
        {
            return string.Concat(RangeModes.HasFlag(RangeModes.ExclusiveMinimum) ? ']' : '[', Minimum, ',', Maximum, RangeModes.HasFlag(RangeModes.ExclusiveMaximum) ? '[' : ']');
        }

        public IEnumerable<T> GetEnumerable(Func<T, T> advancer, bool reverse = false)
        {
            return new RangeEnumerable(this, advancer, reverse);
        }

        IEnumerable IIterable.GetEnumerable(Func<object, object> advancer, bool reverse)
        {
            return GetEnumerable(i => (T)advancer(i), reverse);
        }
#endregion
#region Types
        private sealed class RangeEnumerable : IEnumerable<T>
        {
#region Fields

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            private readonly Range<T> _range;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            private readonly Func<T, T> _advancer;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            private readonly bool _reverse;

#endregion
#region Constructors

            public RangeEnumerable(Range<T> range, Func<T, T> advancer, bool reverse)
            {
                _range = range;
                _advancer = advancer ?? throw new ArgumentNullException(nameof(advancer));
                _reverse = reverse;
            }

#endregion
#region Methods

            public IEnumerator<T> GetEnumerator()
            {
                return new RangeEnumerator(_range, _advancer, _reverse);
            }

            IEnumerator IEnumerable.GetEnumerator()
            {
                return GetEnumerator();
            }

#endregion
#region Types

            private sealed class RangeEnumerator : IEnumerator<T>
            {
#region Fields

                [DebuggerBrowsable(DebuggerBrowsableState.Never)]
                private readonly Range<T> _range;

                [DebuggerBrowsable(DebuggerBrowsableState.Never)]
                private readonly Func<T, T> _advancer;

                [DebuggerBrowsable(DebuggerBrowsableState.Never)]
                private readonly bool _reverse;

                [DebuggerBrowsable(DebuggerBrowsableState.Never)]
                private bool _started;

                [DebuggerBrowsable(DebuggerBrowsableState.Never)]
                private T _current;

#endregion
#region Properties

                public T Current
                {
                    get
                    {
                        if (!_started) throw new InvalidOperationException("Enumeration not started.");
                        return _current;
                    }
                }

                object IEnumerator.Current
                {
                    get
                    {
                        return Current;
                    }
                }

#endregion
#region Constructors

                public RangeEnumerator(Range<T> range, Func<T, T> advancer, bool reverse)
                {
                    _range = range;
                    _advancer = advancer ?? throw new ArgumentNullException(nameof(advancer));
                    _reverse = reverse;
                }

#endregion
#region Methods

                public bool MoveNext()
                {
                    if (_started)
                    {
                        _current = _advancer(_current);
                    }
                    else
                    {
                        _started = true;
                        _current = !_reverse
                        ? !_range.RangeModes.HasFlag(RangeModes.ExclusiveMinimum) ? _range.Minimum : _advancer(_range.Minimum)
                        : !_range.RangeModes.HasFlag(RangeModes.ExclusiveMaximum) ? _range.Maximum : _advancer(_range.Maximum);
                    }
                    return _range.IsInside(_current);
                }

                public void Reset()
                {
                    _started = false;
                    _current = default;
                }

                public void Dispose()
                {

                }

#endregion
            }

#endregion
        }

#endregion
    }
}
