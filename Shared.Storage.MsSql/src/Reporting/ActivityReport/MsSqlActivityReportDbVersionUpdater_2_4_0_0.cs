using Shared.Storage.Reporting.ActivityReport.Sql;

namespace Shared.Storage.MsSql.Reporting.ActivityReport
{
	/// <summary>
	/// Rebuilds the activities' hours as the SQLite version does, with T-SQL's date functions.
	/// </summary>
	public class MsSqlActivityReportDbVersionUpdater_2_4_0_0 : SqlActivityReportDbVersionUpdater_2_4_0_0
	{
		/// <summary>
		/// Truncates StartLocalTime to its hour by counting whole hours from a fixed base date and
		/// adding them back. For example, 10:45 gives 10:00.
		/// </summary>
		private const string StartHour = "dateadd(hour, datediff(hour, '20000101', StartLocalTime), cast('20000101' as datetime2))";

		public MsSqlActivityReportDbVersionUpdater_2_4_0_0()
		{
			DeleteTableContentsScript = "delete from Ar_ActivityByHour";
			CreateGetInsertAllSingleHourActivitiesScript =
				"insert into Ar_ActivityByHour(ReportId, Hour, ActivityId) " +
				$"select ReportId, {StartHour}, ActivityId from Ar_Activity where EndLocalTime > {StartHour} " +
				$"union all select ReportId, dateadd(hour, 1, {StartHour}), ActivityId from Ar_Activity " +
				$"where EndLocalTime > dateadd(hour, 1, {StartHour}) and EndLocalTime <= dateadd(hour, 2, {StartHour})";
			CreateGetScript = rowLimit => $"select top ({rowLimit}) StartLocalTime, EndLocalTime, ActivityId from Ar_Activity " +
				$"where ReportId = @ReportId and ActivityId > @LastActivityId and EndLocalTime > dateadd(hour, 2, {StartHour}) order by ActivityId";
		}
	}
}
