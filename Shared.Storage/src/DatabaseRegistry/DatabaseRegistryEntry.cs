/*
 * One registry row, as read or just written: Timestamp is the value that the next change or delete
 * must name, and UpdatedUtcTime is the UTC time of the write.
 */
using System;
using ManicTime.Storage;

namespace Shared.Storage.DatabaseRegistry
{
    public class DatabaseRegistryEntry
    {
        public DatabaseRegistryEntry(string key, string value, RandomSequence timestamp, DateTime updatedUtcTime)
        {
            Key = key;
            Value = value;
            Timestamp = timestamp;
            UpdatedUtcTime = updatedUtcTime;
        }

        public string Key { get; }

        public string Value { get; }

        public RandomSequence Timestamp { get; }

        public DateTime UpdatedUtcTime { get; }
    }
}
