/*
 * Small helpers for sequences: an emptiness test, enumerator accessors that throw
 * ArgumentNullException on a null source, and a lazy conversion applied element by element.
 */
namespace Internals.Collections.Generic.Extensions
{
    using System;
    using System.Collections;
    using System.Collections.Generic;

    internal static class EnumerableExtensions
    {
        #region Methods

        public static bool IsEmpty(this IEnumerable collection)
        {
            // A null collection counts as empty; otherwise only the first element is requested.
            if (collection == null) return true;
            foreach (var item in collection)
            {
                return false;
            }
            return true;
        }

        public static IEnumerator GetEnumerator(this IEnumerable collection)
        {
            if (ReferenceEquals(collection, null)) throw new ArgumentNullException(nameof(collection));
            return collection.GetEnumerator();
        }

        public static IEnumerator<T> GetEnumerator<T>(this IEnumerable<T> collection)
        {
            if (ReferenceEquals(collection, null)) throw new ArgumentNullException(nameof(collection));
            return collection.GetEnumerator();
        }

        /// <summary>
        /// Because this is an iterator, the null checks and every converter call run only when the
        /// result is enumerated. They run again on each new enumeration.
        /// </summary>
        public static IEnumerable<TResult> Convert<T, TResult>(this IEnumerable<T> collection, Converter<T, TResult> converter)
        {
            if (ReferenceEquals(collection, null)) throw new ArgumentNullException(nameof(collection));
            if (ReferenceEquals(converter, null)) throw new ArgumentNullException(nameof(converter));
            foreach (var item in collection)
            {
                yield return converter(item);
            }
        }

        #endregion
    }
}
