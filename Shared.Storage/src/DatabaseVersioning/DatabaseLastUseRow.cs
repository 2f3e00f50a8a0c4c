/*
 * Pairs last-use details with the timestamp of the registry entry they were written to or read
 * from.
 */
using ManicTime.Storage;

namespace Shared.Storage.DatabaseVersioning
{
    public class DatabaseLastUseRow
    {
        public DatabaseLastUseRow(DatabaseLastUseDetails details, RandomSequence timestamp)
        {
            Details = details;
            Timestamp = timestamp;
        }

        public DatabaseLastUseDetails Details { get; }

        public RandomSequence Timestamp { get; }
    }
}
