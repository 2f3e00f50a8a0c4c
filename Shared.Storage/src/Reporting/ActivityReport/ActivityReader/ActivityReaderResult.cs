/*
 * Carries the activities that ActivityReader returns for one timeline.
 */
using System.Collections.Generic;

namespace Shared.Storage.Reporting.ActivityReport.ActivityReader
{
    public class ActivityReaderResult
    {
        public ActivityReaderResult(Dictionary<int, ActivityReportActivity> activities)
        {
            // The dictionary is kept as given, not copied.
            Activities = activities;
        }

        /// <summary>
        /// By activity id.
        /// </summary>
        public Dictionary<int, ActivityReportActivity> Activities { get; }
    }
}
