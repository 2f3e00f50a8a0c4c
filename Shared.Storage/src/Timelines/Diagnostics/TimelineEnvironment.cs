using System;
using ManicTime.Storage;

namespace Shared.Storage.Timelines.Diagnostics
{
    /// <summary>
    /// A device that timelines come from.
    /// </summary>
    public class TimelineEnvironment
    {
        public string EnvironmentId { get; set; }
        public string DeviceName { get; set; }
        public DateTime UpdatedUtcTime { get; set; }
        public RandomSequence Timestamp { get; set; }
    }
}
