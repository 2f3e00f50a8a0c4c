/*
 * Pairs an applied database version with the timestamp of the registry entry that records it.
 */
using System;
using ManicTime.Storage;

namespace Shared.Storage.DatabaseVersioning
{
    public class DatabaseVersionRow
    {
        public DatabaseVersionRow(Version version, RandomSequence timestamp)
        {
            Version = version;
            Timestamp = timestamp;
        }

        public Version Version { get; }

        public RandomSequence Timestamp { get; }
    }
}
