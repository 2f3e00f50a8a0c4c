/*
 * Holds an activity's name, optional group id and billable flag, and its start and end as plain
 * DateTime values without an offset. The constructor sets all of them once.
 */
using System;

namespace Shared.Storage.Reporting.ActivityReport
{
    public class ActiveTimeActivity
    {
        public ActiveTimeActivity(string name, int? groupId, bool? isBillable, DateTime start, DateTime end)
        {
            Name = name;
            GroupId = groupId;
            IsBillable = isBillable;
            StartTime = start;
            EndTime = end;
        }

        public string Name { get; }
        public int? GroupId { get; }
        public bool? IsBillable { get; }
        public DateTime StartTime { get; }
        public DateTime EndTime { get; }
    }
}
