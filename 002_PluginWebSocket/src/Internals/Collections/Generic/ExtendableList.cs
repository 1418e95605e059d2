/*
 * Presents a fixed run of initial values followed by a growable list of additional values as one
 * IList. Reading, counting, searching and enumerating span both parts. Every change (set, insert,
 * add, remove, clear) touches only the additional part, so the initial values stay in place at the
 * front. CheckAndSubtract rejects indices that fall inside the initial part before any change is
 * made. CopyTo and IndexOf build a full List copy on each call, so their cost grows with Count.
 */
namespace Internals.Collections.Generic
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;

    [DebuggerDisplay("Count = {Count}")]
    internal class ExtendableList<T> : IList<T>
    {
        #region Properties

        private IEnumerable<T> InitialValues { get; }

        /// <summary>
        /// This is counted once in the constructor, and Count and every index mapping use this
        /// cached value rather than enumerating the sequence again.
        /// </summary>
        private int InitialCount { get; }

        private IList<T> AdditionalValues { get; }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private IEnumerable<T> ConcatenatedValues
        {
            get
            {
                return InitialValues.Concat(AdditionalValues);
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private IList<T> AllValues
        {
            get
            {
                return new List<T>(ConcatenatedValues);
            }
        }

        public T this[int index]
        {
            get
            {
                // Example with three initial values: index 4 maps to AdditionalValues[1], while
                // lower indices walk the initial sequence with ElementAt.
                return index >= InitialCount ? AdditionalValues[index - InitialCount] : InitialValues.ElementAt(index);
            }
            set
            {
                AdditionalValues[CheckAndSubtract(index)] = value;
            }
        }

        public int Count
        {
            get
            {
                return InitialCount + AdditionalValues.Count;
            }
        }

        /// <summary>
        /// Never assigned, so it reports false.
        /// </summary>
        public bool IsReadOnly { get; }

        #endregion

        #region Constructors

        public ExtendableList(IEnumerable<T> initialValues, IList<T> additionalValues)
        {
            InitialValues = initialValues ?? throw new ArgumentNullException(nameof(initialValues));
            InitialCount = InitialValues.Count();
            // A null additional list is replaced by an empty one, so Add works even when none was
            // given.
            AdditionalValues = additionalValues ?? new List<T>();
        }

        /// <summary>
        /// The additional sequence is copied into a new list, so later changes do not write back
        /// into the caller's sequence.
        /// </summary>
        public ExtendableList(IEnumerable<T> initialValues, IEnumerable<T> additionalValues) : this(initialValues, additionalValues == null ? null : new List<T>(additionalValues))
        {

        }

        public ExtendableList(IEnumerable<T> initialValues) : this(initialValues, (IList<T>)null)
        {

        }

        #endregion

        #region Methods

        private int CheckAndSubtract(int index)
        {
            // Example: with InitialCount 3, index 5 becomes 2 and index 2 throws; the upper bound
            // is checked by the additional list itself.
            if (index < InitialCount) throw new ArgumentOutOfRangeException(nameof(index), index, "Index must not be less than the number of initial values: " + InitialCount);
            return index - InitialCount;
        }

        public void Add(T item)
        {
            AdditionalValues.Add(item);
        }

        public void Clear()
        {
            AdditionalValues.Clear();
        }

        public bool Contains(T item)
        {
            return InitialValues.Contains(item) || AdditionalValues.Contains(item);
        }

        public void CopyTo(T[] array, int arrayIndex)
        {
            AllValues.CopyTo(array, arrayIndex);
        }

        public int IndexOf(T item)
        {
            return AllValues.IndexOf(item);
        }

        public void Insert(int index, T item)
        {
            // Inserting at Count is allowed and appends, because it maps to the additional list's
            // own count.
            AdditionalValues.Insert(CheckAndSubtract(index), item);
        }

        /// <summary>
        /// An item found only among the initial values is not removed, and the method returns
        /// false.
        /// </summary>
        public bool Remove(T item)
        {
            return AdditionalValues.Remove(item);
        }

        public void RemoveAt(int index)
        {
            AdditionalValues.RemoveAt(CheckAndSubtract(index));
        }

        public IEnumerator<T> GetEnumerator()
        {
            return ConcatenatedValues.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        #endregion
    }
}
