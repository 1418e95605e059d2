/*
 * Adds comparison and conversion helpers for dictionaries. Equality comes in two kinds. The
 * order-sensitive check pairs up Keys and Values in enumeration order, while the order-free check
 * looks up each key of the first dictionary in the second. The bool overload chooses between them.
 * Each converter copies every entry into a new Dictionary, transforming keys, values or both, and
 * leaves the source unchanged.
 */
namespace Internals.Collections.Generic.Extensions
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    internal static class DictionaryExtensions
    {
        #region Methods

        /// <summary>
        /// Keys and values are compared as two separate sequences in each dictionary's own
        /// enumeration order. So {a:1,b:2} against the same entries enumerated as b then a gives
        /// false. Null comparers fall back to the defaults inside Enumerable.SequenceEqual.
        /// </summary>
        public static bool SequenceEqual<TKey, TValue>(this IDictionary<TKey, TValue> first, IDictionary<TKey, TValue> second, IEqualityComparer<TKey> keyComparer, IEqualityComparer<TValue> valueComparer)
        {
            if (ReferenceEquals(first, null)) throw new ArgumentNullException(nameof(first));
            if (ReferenceEquals(second, null)) throw new ArgumentNullException(nameof(second));
            return first.Keys.SequenceEqual(second.Keys, keyComparer) && first.Values.SequenceEqual(second.Values, valueComparer);
        }

        public static bool SequenceEqual<TKey, TValue>(this IDictionary<TKey, TValue> first, IDictionary<TKey, TValue> second, IEqualityComparer<TValue> comparer)
        {
            if (ReferenceEquals(first, null)) throw new ArgumentNullException(nameof(first));
            if (ReferenceEquals(second, null)) throw new ArgumentNullException(nameof(second));
            // Equal counts, plus every key of first found in second with an equal value, mean the
            // entries match as long as both dictionaries treat keys alike. Lookups use second's
            // own key comparer.
            if (first.Count != second.Count) return false;
            comparer = comparer ?? EqualityComparer<TValue>.Default;
            foreach (var item in first)
            {
                if (!second.TryGetValue(item.Key, out var value)) return false;
                if (!comparer.Equals(item.Value, value)) return false;
            }
            return true;
        }

        /// <summary>
        /// With considerOrder false, {a:1,b:2} and {b:2,a:1} compare equal whatever their
        /// enumeration order.
        /// </summary>
        public static bool SequenceEqual<TKey, TValue>(this IDictionary<TKey, TValue> first, IDictionary<TKey, TValue> second, bool considerOrder)
        {
            return considerOrder ? SequenceEqual(first, second, null, null) : SequenceEqual(first, second, (IEqualityComparer<TValue>)null);
        }

        public static IDictionary<TKeyResult, TValue> ConvertKeys<TKey, TValue, TKeyResult>(this IDictionary<TKey, TValue> dictionary, Converter<TKey, TKeyResult> keyConverter)
        {
            if (ReferenceEquals(dictionary, null)) throw new ArgumentNullException(nameof(dictionary));
            if (ReferenceEquals(keyConverter, null)) throw new ArgumentNullException(nameof(keyConverter));
            // The result uses the default key comparer. Dictionary.Add throws if two source keys
            // convert to equal keys, so colliding conversions stop the copy with an exception.
            var result = new Dictionary<TKeyResult, TValue>(dictionary.Count);
            foreach (var item in dictionary)
            {
                result.Add(keyConverter(item.Key), item.Value);
            }
            return result;
        }

        public static IDictionary<TKey, TValueResult> ConvertValues<TKey, TValue, TValueResult>(this IDictionary<TKey, TValue> dictionary, Converter<TValue, TValueResult> valueConverter)
        {
            if (ReferenceEquals(dictionary, null)) throw new ArgumentNullException(nameof(dictionary));
            if (ReferenceEquals(valueConverter, null)) throw new ArgumentNullException(nameof(valueConverter));
            // Keys are copied unchanged, but the new dictionary uses the default comparer rather
            // than the source's.
            var result = new Dictionary<TKey, TValueResult>(dictionary.Count);
            foreach (var item in dictionary)
            {
                result.Add(item.Key, valueConverter(item.Value));
            }
            return result;
        }

        public static IDictionary<TKeyResult, TValueResult> ConvertKeysAndValues<TKey, TValue, TKeyResult, TValueResult>(this IDictionary<TKey, TValue> dictionary, Converter<TKey, TKeyResult> keyConverter, Converter<TValue, TValueResult> valueConverter)
        {
            if (ReferenceEquals(dictionary, null)) throw new ArgumentNullException(nameof(dictionary));
            if (ReferenceEquals(keyConverter, null)) throw new ArgumentNullException(nameof(keyConverter));
            if (ReferenceEquals(valueConverter, null)) throw new ArgumentNullException(nameof(valueConverter));
            var result = new Dictionary<TKeyResult, TValueResult>(dictionary.Count);
            foreach (var item in dictionary)
            {
                // As with ConvertKeys, converted keys that collide make Add throw.
                result.Add(keyConverter(item.Key), valueConverter(item.Value));
            }
            return result;
        }

        #endregion
    }
}
