/*
 * Holds the parameters shared by report queries: the timelines to include, optionally grouped by
 * team, the shift day start and the first day of the week.
 */
using System;
using System.Linq;
using System.Collections.Generic;

namespace Shared.Storage.Reporting.CommonQueries
{
    public class CommonReportQuery
    {
        public ReportGroupType? GroupType { get; }
        public CommonReportTimeline[] Timelines { get; }
        public IReadOnlyDictionary<CommonReportTeam, CommonReportTimeline[]> TimelinesByTeam { get; }
        public int ShiftDayStart { get; }
        public DayOfWeek FirstDayOfWeek { get; }

        public CommonReportQuery(
            ReportGroupType[] groupTypes,
            CommonReportTimeline[] timelines,
            IReadOnlyDictionary<CommonReportTeam, CommonReportTimeline[]> timelinesByTeam,
            int shiftDayStart,
            DayOfWeek firstDayOfWeek)
        {
            if (timelines == null)
                throw new ArgumentNullException(nameof(timelines));

            // A group type filter is kept only when exactly one type is given; null, empty or two
            // or more types give null.
            GroupType = groupTypes != null && groupTypes.Length == 1 ? groupTypes[0] : (ReportGroupType?) null;
            Timelines = timelines;
            TimelinesByTeam = timelinesByTeam;
            ShiftDayStart = shiftDayStart;
            FirstDayOfWeek = firstDayOfWeek;
        }

        public string[] GetTimelinePublishKeys()
        {
            // Publish keys are returned in Timelines order, with duplicates kept.
            return Timelines.Select(t => t.TimelinePublishKey).ToArray();
        }
    }
}
