using System;

namespace Shared.Storage.Reporting.ActivityReport
{
    /// <summary>
    /// An hour an activity touches: one row of the ActivityByHour table.
    /// </summary>
    public class ActivityTimeTableEntry
    {
        public DateTime Hour { get; set; }
        public int ActivityId { get; set; }

        public override bool Equals(object obj) => obj is ActivityTimeTableEntry other && Hour == other.Hour && ActivityId == other.ActivityId;

        public override int GetHashCode() => System.HashCode.Combine(Hour, ActivityId);
    }
}
