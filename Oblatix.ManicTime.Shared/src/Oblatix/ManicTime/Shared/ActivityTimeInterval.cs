using System;
using System.Collections.Generic;

namespace Oblatix.ManicTime.Shared
{
    /// <summary>
    /// When an activity happened: its start and end with the offsets they had locally. Stored in
    /// the activity's values under FieldName as {start, end}.
    /// </summary>
    public class ActivityTimeInterval
    {
        public const string FieldName = "timeInterval";

        public ActivityTimeInterval(DateTimeOffset start, DateTimeOffset end)
        {
            Start = start;
            End = end;
        }

        public DateTimeOffset Start { get; }

        public DateTimeOffset End { get; }

        public DateTime StartLocal => Start.DateTime;

        public DateTime EndLocal => End.DateTime;

        public TimeSpan Offset => Start.Offset;

        /// <summary>
        /// Null when the end is not after the start.
        /// </summary>
        public static ActivityTimeInterval CreateValidOrNull(DateTimeOffset start, DateTimeOffset end)
        {
            return end > start ? new ActivityTimeInterval(start, end) : null;
        }

        public KeyValuePair<string, object> CreateFieldValue()
        {
            return new KeyValuePair<string, object>(FieldName, new { start = Start, end = End });
        }
    }
}
