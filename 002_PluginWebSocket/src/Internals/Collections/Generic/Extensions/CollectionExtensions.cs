/*
 * Extension helpers over collections: null-or-empty checks that treat null as empty, wrappers
 * around ICollection<T> members that reject a null receiver with ArgumentNullException, and
 * element conversion either into an existing array or into a newly built list. Every method is
 * static and keeps no state, so calls need no particular order.
 */
namespace Internals.Collections.Generic.Extensions
{
    using System;
    using System.Collections;
    using System.Collections.Generic;

    internal static class CollectionExtensions
    {
        #region Methods

        /// <summary>
        /// A null collection counts as empty, so callers can test an optional collection without a
        /// separate null check.
        /// </summary>
        public static bool IsEmptyCollection(this ICollection collection)
        {
            return collection == null || collection.Count == 0;
        }

        /// <summary>
        /// The same null-as-empty rule, applied to generic collections.
        /// </summary>
        public static bool IsEmptyGenericCollection<T>(this ICollection<T> collection)
        {
            return collection == null || collection.Count == 0;
        }

        /// <summary>
        /// Covers read-only views, since IReadOnlyCollection&lt;T&gt; does not derive from
        /// ICollection&lt;T&gt;.
        /// </summary>
        public static bool IsEmptyReadOnlyCollection<T>(this IReadOnlyCollection<T> collection)
        {
            return collection == null || collection.Count == 0;
        }

        /// <summary>
        /// A null receiver surfaces as ArgumentNullException instead of NullReferenceException;
        /// IsReadOnly and Clear use the same guard.
        /// </summary>
        public static int Count<T>(this ICollection<T> collection)
        {
            if (ReferenceEquals(collection, null)) throw new ArgumentNullException(nameof(collection));
            return collection.Count;
        }

        public static bool IsReadOnly<T>(this ICollection<T> collection)
        {
            if (ReferenceEquals(collection, null)) throw new ArgumentNullException(nameof(collection));
            return collection.IsReadOnly;
        }

        public static void Clear<T>(this ICollection<T> collection)
        {
            if (ReferenceEquals(collection, null)) throw new ArgumentNullException(nameof(collection));
            collection.Clear();
        }

        /// <summary>
        /// Copies the collection into a scratch array as long as the destination, starting at
        /// arrayIndex, then converts each copied slot into the same index of array. For example,
        /// with length 6, arrayIndex 2 and three items, indices 2, 3 and 4 are filled and other
        /// slots stay untouched. If the inner CopyTo throws, nothing has been written to array yet.
        /// </summary>
        public static void CopyTo<TInput, TOutput>(this ICollection<TInput> collection, TOutput[] array, int arrayIndex, Converter<TInput, TOutput> converter)
        {
            if (ReferenceEquals(collection, null)) throw new ArgumentNullException(nameof(collection));
            if (ReferenceEquals(array, null)) throw new ArgumentNullException(nameof(array));
            if (ReferenceEquals(converter, null)) throw new ArgumentNullException(nameof(converter));
            var length = array.Length;
            var source = new TInput[length];
            collection.CopyTo(source, arrayIndex);
            for (var i = arrayIndex; i < arrayIndex + collection.Count; ++i)
            {
                array[i] = converter(source[i]);
            }
        }

        /// <summary>
        /// Eager snapshot: the converter runs once per element in enumeration order, and later
        /// changes to the source do not reach the returned list.
        /// </summary>
        public static ICollection<TResult> Convert<T, TResult>(this ICollection<T> collection, Converter<T, TResult> converter)
        {
            if (ReferenceEquals(collection, null)) throw new ArgumentNullException(nameof(collection));
            if (ReferenceEquals(converter, null)) throw new ArgumentNullException(nameof(converter));
            var result = new List<TResult>(collection.Count);
            foreach (var value in collection)
            {
                result.Add(converter(value));
            }
            return result;
        }

        /// <summary>
        /// The list is wrapped by AsReadOnly, so Add, Remove and Clear on the result throw
        /// NotSupportedException.
        /// </summary>
        public static ICollection<TResult> ConvertAsReadOnly<T, TResult>(this ICollection<T> collection, Converter<T, TResult> converter)
        {
            if (ReferenceEquals(collection, null)) throw new ArgumentNullException(nameof(collection));
            if (ReferenceEquals(converter, null)) throw new ArgumentNullException(nameof(converter));
            var result = new List<TResult>(collection.Count);
            foreach (var value in collection)
            {
                result.Add(converter(value));
            }
            return result.AsReadOnly();
        }

        #endregion
    }
}
