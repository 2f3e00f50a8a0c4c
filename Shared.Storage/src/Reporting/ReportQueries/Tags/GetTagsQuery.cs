using System;
using Oblatix.ManicTime.Shared;
using Shared.Storage.Reporting.CommonQueries;

namespace Shared.Storage.Reporting.ReportQueries.Tags
{
	/// <summary>
	/// A tag report request. Null days of week, hours of day, start tags or label filter leave
	/// that filter out.
	/// </summary>
	public class GetTagsQuery
	{
		public GetTagsQuery(Date fromDate, Date toDate, DayOfWeek[] daysOfWeek, int[] hoursOfDay, string startTags, TagReportTotalBy totalBy, TagLabelFilter tagLabelFilter, CommonReportQuery reportQuery)
		{
			FromDate = fromDate;
			ToDate = toDate;
			DaysOfWeek = daysOfWeek;
			HoursOfDay = hoursOfDay;
			StartTags = startTags;
			TotalBy = totalBy;
			TagLabelFilter = tagLabelFilter;
			ReportQuery = reportQuery;
		}

		public Date FromDate { get; }
		public Date ToDate { get; }
		public DayOfWeek[] DaysOfWeek { get; }
		public int[] HoursOfDay { get; }
		public string StartTags { get; }
		public TagReportTotalBy TotalBy { get; }
		public TagLabelFilter TagLabelFilter { get; }
		public CommonReportQuery ReportQuery { get; }
	}
}
