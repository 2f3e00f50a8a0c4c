using Shared.Storage.Reporting.ActivityReport.Sql;

namespace Shared.Storage.PostgreSql.Reporting.ActivityReport
{
	/// <summary>
	/// Rebuilds the activities' hours as the SQLite version does, with PostgreSQL's date functions.
	/// </summary>
	public class PostgreSqlActivityReportDbVersionUpdater_2_4_0_0 : SqlActivityReportDbVersionUpdater_2_4_0_0
	{
		private const string StartHour = "date_trunc('hour', StartLocalTime)";

		public PostgreSqlActivityReportDbVersionUpdater_2_4_0_0()
		{
			DeleteTableContentsScript = "delete from Ar_ActivityByHour";
			// For example, an activity from 10:15 to 11:30 gets rows for 10:00 and 11:00. One from
			// 10:15 to 12:30 gets only the 10:00 row here, and its later hours are left to the
			// batched read.
			CreateGetInsertAllSingleHourActivitiesScript =
				"insert into Ar_ActivityByHour(ReportId, Hour, ActivityId) " +
				$"select ReportId, {StartHour}, ActivityId from Ar_Activity where EndLocalTime > {StartHour} " +
				$"union all select ReportId, {StartHour} + interval '1 hour', ActivityId from Ar_Activity " +
				$"where EndLocalTime > {StartHour} + interval '1 hour' and EndLocalTime <= {StartHour} + interval '2 hours'";
			CreateGetScript = rowLimit => "select StartLocalTime, EndLocalTime, ActivityId from Ar_Activity " +
				$"where ReportId = @ReportId and ActivityId > @LastActivityId and EndLocalTime > {StartHour} + interval '2 hours' order by ActivityId limit {rowLimit}";
		}
	}
}
