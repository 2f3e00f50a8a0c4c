/*
 * Immutable usage summary for one group list: total seconds, last use time and a count, all set
 * once in the constructor.
 */
using System;

namespace Shared.Storage.Reporting.ActivityReport
{
    public class ActivityReportGroupListUsageSummary
    {
        public int GroupListId { get; }
        /// <summary>
        /// A long holds totals beyond int's limit of 2,147,483,647 seconds, which is about 68
        /// years.
        /// </summary>
        public long TotalSeconds { get; }
        public DateTime LastUsed { get; }
        public int Count { get; }

        public ActivityReportGroupListUsageSummary(int groupListId, long totalSeconds, DateTime lastUsed, int count)
        {
            GroupListId = groupListId;
            TotalSeconds = totalSeconds;
            LastUsed = lastUsed;
            Count = count;
        }
    }
}
