using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using ManicTime.Storage;

namespace Shared.Storage.Caching
{
    /// <summary>
    /// Values by key; a value is replaced only when its timestamp differs. Not thread-safe: the
    /// owner locks. The list is stale until it is first loaded and again after maxAge.
    /// </summary>
    public class TimestampedValueCacheManager<TKey, TValue> where TValue : class
    {
        private readonly Func<TValue, RandomSequence> _getTimestamp;
        private readonly Func<TValue, TKey> _getKey;
        private readonly Dictionary<TKey, TValue> _values = new Dictionary<TKey, TValue>();
        private Stopwatch _listAge;

        public TimestampedValueCacheManager(Func<TValue, RandomSequence> getTimestamp, Func<TValue, TKey> getKey)
        {
            _getTimestamp = getTimestamp;
            _getKey = getKey;
        }

        public TValue[] Values => _values.Values.ToArray();

        public TValue Get(TKey key)
        {
            return _values.TryGetValue(key, out var value) ? value : null;
        }

        public bool IsListStale(TimeSpan maxAge)
        {
            return _listAge == null || _listAge.Elapsed > maxAge;
        }

        /// <summary>
        /// Replaces the list with a freshly read one and returns how it differs from before.
        /// </summary>
        public IEnumerable<CachedValueUpdated<TKey, TValue>> UpdateList(TValue[] before, TValue[] after)
        {
            _values.Clear();
            foreach (var value in after)
            {
                _values[_getKey(value)] = value;
            }
            _listAge = Stopwatch.StartNew();

            var beforeByKey = before.ToDictionary(_getKey);
            var changes = after
                .Where(v => !beforeByKey.TryGetValue(_getKey(v), out var old) || !Equals(_getTimestamp(old), _getTimestamp(v)))
                .Select(v => new CachedValueUpdated<TKey, TValue>(_getKey(v), beforeByKey.TryGetValue(_getKey(v), out var old) ? old : null, v))
                .ToList();
            changes.AddRange(before.Where(v => !_values.ContainsKey(_getKey(v))).Select(v => new CachedValueUpdated<TKey, TValue>(_getKey(v), v, null)));
            return changes;
        }

        /// <summary>
        /// Sets one value (null removes it); null when nothing changed.
        /// </summary>
        public CachedValueUpdated<TKey, TValue> Update(TKey key, TValue value)
        {
            var old = Get(key);
            if (Equals(_getTimestamp(old), _getTimestamp(value)))
                return null;
            if (value == null)
                _values.Remove(key);
            else
                _values[key] = value;
            return new CachedValueUpdated<TKey, TValue>(key, old, value);
        }
    }
}
