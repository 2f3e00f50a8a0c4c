namespace Shared.Storage.Caching
{
    /// <summary>
    /// A cached value that changed; OldValue is null for an added value, NewValue for a removed one.
    /// </summary>
    public class CachedValueUpdated<TKey, TValue>
    {
        public CachedValueUpdated(TKey key, TValue oldValue, TValue newValue)
        {
            Key = key;
            OldValue = oldValue;
            NewValue = newValue;
        }

        public TKey Key { get; }
        public TValue OldValue { get; }
        public TValue NewValue { get; }
    }
}
