using Shared.Storage.Reporting.ActivityReport.Sql;

namespace Shared.Storage.SQLite.Reporting.ActivityReport
{
	/// <summary>
	/// Rebuilds the activities' hours. An activity covers the hours from the one its start falls in
	/// to the one before its end (the end itself excluded). The first script writes the first hour
	/// of each activity and the second hour of those that cover exactly two; the rebuild loop
	/// reads the activities of three hours or more and adds all hours but their first.
	/// </summary>
	public class SQLiteActivityReportDbVersionUpdater_2_4_0_0 : SqlActivityReportDbVersionUpdater_2_4_0_0
	{
		private const string StartHour = "strftime('%Y-%m-%d %H:00:00', StartLocalTime)";

		public SQLiteActivityReportDbVersionUpdater_2_4_0_0()
		{
			DeleteTableContentsScript = "delete from Ar_ActivityByHour";
			CreateGetInsertAllSingleHourActivitiesScript =
				"insert into Ar_ActivityByHour(ReportId, Hour, ActivityId) " +
				$"select ReportId, {StartHour}, ActivityId from Ar_Activity where EndLocalTime > {StartHour} " +
				$"union all select ReportId, datetime({StartHour}, '+1 hour'), ActivityId from Ar_Activity " +
				$"where EndLocalTime > datetime({StartHour}, '+1 hour') and EndLocalTime <= datetime({StartHour}, '+2 hours')";
			CreateGetScript = rowLimit => "select StartLocalTime, EndLocalTime, ActivityId from Ar_Activity " +
				$"where ReportId = @ReportId and ActivityId > @LastActivityId and EndLocalTime > datetime({StartHour}, '+2 hours') order by ActivityId limit {rowLimit}";
		}
	}
}
