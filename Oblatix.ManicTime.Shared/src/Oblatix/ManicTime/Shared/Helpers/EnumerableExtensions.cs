/*
 * Small collection helpers: Each runs an action per item, Batch splits items into fixed-size
 * arrays, GetOrAdd fills a dictionary lazily, and the rest compare or merge.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Oblatix.ManicTime.Shared.Helpers
{
    public static class EnumerableExtensions
    {
        public static void Each<T>(this IEnumerable<T> items, Action<T> action)
        {
            foreach (var item in items)
            {
                action(item);
            }
        }

        public static void Each<T>(this IEnumerable<T> items, Action<T, int> action)
        {
            var index = 0;
            foreach (var item in items)
            {
                // The index counts from zero in enumeration order.
                action(item, index++);
            }
        }

        /// <summary>
        /// The items in arrays of at most size items, in order.
        /// </summary>
        public static IEnumerable<T[]> Batch<T>(this IEnumerable<T> items, int size)
        {
            // Each item's position divided by size picks its batch: five items with size 2 give
            // items 0-1, 2-3 and 4; size 0 throws DivideByZeroException once enumerated.
            return items.Select((item, i) => (item, i)).GroupBy(x => x.i / size).Select(g => g.Select(x => x.item).ToArray());
        }

        public static TValue GetOrAdd<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key, Func<TKey, TValue> create)
        {
            if (!dictionary.TryGetValue(key, out var value))
            {
                // create runs only when the key is missing, and its result is stored for later
                // calls.
                value = create(key);
                dictionary.Add(key, value);
            }
            return value;
        }

        public static void AddRange<T>(this HashSet<T> set, IEnumerable<T> items)
        {
            set.UnionWith(items);
        }

        /// <summary>
        /// True when both arrays hold equal items in the same order; two nulls are equal.
        /// </summary>
        public static bool IsEqualTo<T>(this T[] items, T[] other)
        {
            return items == null ? other == null : other != null && items.SequenceEqual(other);
        }

        public static bool IsAnyOf<T>(this T value, params T[] values)
        {
            // Uses the type's default equality.
            return values.Contains(value);
        }
    }
}
