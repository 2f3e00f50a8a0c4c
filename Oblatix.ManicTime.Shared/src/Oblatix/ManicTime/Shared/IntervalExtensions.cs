using System;
using System.Collections.Generic;
using System.Linq;

namespace Oblatix.ManicTime.Shared
{
    public static class Interval
    {
        public static Interval<T> Create<T>(T start, T end)
        {
            return new Interval<T>(start, end);
        }
    }

    public static class IntervalExtensions
    {
        /// <summary>
        /// Each item with the others that overlap it (end not included), an empty array when none
        /// do; every item is returned, in order.
        /// </summary>
        public static IEnumerable<Tuple<T1, T2[]>> GetOverlaps<T1, T2, TValue>(this IEnumerable<T1> items, IEnumerable<T2> others,
            Func<T1, TValue> getStart, Func<T1, TValue> getEnd, Func<T2, TValue> getOtherStart, Func<T2, TValue> getOtherEnd, IComparer<TValue> comparer = null)
        {
            comparer = comparer ?? Comparer<TValue>.Default;
            var otherArray = others.ToArray();
            return items.Select(item => Tuple.Create(item, otherArray
                .Where(o => comparer.Compare(getStart(item), getOtherEnd(o)) < 0 && comparer.Compare(getOtherStart(o), getEnd(item)) < 0)
                .ToArray()));
        }

        /// <summary>
        /// The intervals with overlapping and touching ones joined, in order.
        /// </summary>
        public static IEnumerable<Interval<DateTime>> JoinIntervals(this IEnumerable<Interval<DateTime>> intervals)
        {
            Interval<DateTime> current = null;
            foreach (var interval in intervals.OrderBy(i => i.Start))
            {
                if (current != null && interval.Start <= current.End)
                {
                    current = new Interval<DateTime>(current.Start, interval.End > current.End ? interval.End : current.End);
                    continue;
                }
                if (current != null)
                    yield return current;
                current = interval;
            }
            if (current != null)
                yield return current;
        }

        /// <summary>
        /// What is left of the interval when the ranges are cut out of it, in order.
        /// </summary>
        public static IEnumerable<Interval<T>> Subtract<T>(this Interval<T> interval, IEnumerable<Interval<T>> ranges)
        {
            var comparer = Comparer<T>.Default;
            var start = interval.Start;
            foreach (var range in ranges.OrderBy(r => r.Start, comparer))
            {
                if (comparer.Compare(range.End, start) <= 0)
                    continue;
                if (comparer.Compare(range.Start, interval.End) >= 0)
                    break;
                if (comparer.Compare(range.Start, start) > 0)
                    yield return new Interval<T>(start, range.Start);
                start = range.End;
                if (comparer.Compare(start, interval.End) >= 0)
                    yield break;
            }
            yield return new Interval<T>(start, interval.End);
        }

        /// <summary>
        /// Each item cut by the intervals; an item becomes one item per piece left of it, made by
        /// create, and disappears when nothing is left.
        /// </summary>
        public static IEnumerable<T> SubtractIntervals<T>(this IEnumerable<T> items, Interval<DateTime>[] cut, Func<T, Interval<DateTime>> getInterval, Func<T, Interval<DateTime>, T> create)
        {
            return items.SelectMany(item => getInterval(item).Subtract(cut).Select(piece => create(item, piece)));
        }
    }
}
