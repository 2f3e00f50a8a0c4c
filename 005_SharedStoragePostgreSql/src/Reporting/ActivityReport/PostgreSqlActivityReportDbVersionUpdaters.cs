using Shared.Storage.Reporting.ActivityReport.Sql;

namespace Shared.Storage.PostgreSql.Reporting.ActivityReport
{
	/// <summary>
	/// The reports database's first schema on PostgreSQL; the document store's tables may already
	/// be there when the reports share the core database.
	/// </summary>
	public class PostgreSqlActivityReportDbVersionUpdater_2_0_0_0 : SqlActivityReportDbVersionUpdater_2_0_0_0
	{
		public PostgreSqlActivityReportDbVersionUpdater_2_0_0_0()
			: base("timestamp", "bytea", "text", "boolean", "Key", table => $"create table if not exists {table}")
		{
		}
	}

	public class PostgreSqlActivityReportDbVersionUpdater_2_1_0_0 : SqlActivityReportDbVersionUpdater_2_1_0_0
	{
		public PostgreSqlActivityReportDbVersionUpdater_2_1_0_0()
		{
			UpgradeScript =
				"alter table Ar_CommonGroup add column UpperKey varchar(400) null;" +
				"alter table Ar_CommonGroupList add column UpperKey varchar(400) null;" +
				"create index IX_Ar_CommonGroup_UpperKey on Ar_CommonGroup(ReportGroupType, UpperKey);" +
				"create index IX_Ar_CommonGroupList_UpperKey on Ar_CommonGroupList(ReportGroupType, UpperKey);";
			CreateGetScript = (batchSize, tableName) => $"select CommonId, Key from {tableName} where CommonId > @LastCommonId order by CommonId limit {batchSize}";
		}
	}

	public class PostgreSqlActivityReportDbVersionUpdater_2_2_0_0 : SqlActivityReportDbVersionUpdater_2_2_0_0
	{
		public PostgreSqlActivityReportDbVersionUpdater_2_2_0_0()
		{
			UpgradeScript = "create index IX_Ar_GroupList_KeyHash on Ar_GroupList(ReportId, KeyHash);";
		}
	}

	public class PostgreSqlActivityReportDbVersionUpdater_2_3_0_0 : SqlActivityReportDbVersionUpdater_2_3_0_0
	{
		public PostgreSqlActivityReportDbVersionUpdater_2_3_0_0()
		{
			CreateGetScript = batchSize => "select ReportId, GroupId, Name, coalesce(Other, '{}') from Ar_Group " +
				$"where ReportId = @ReportId and GroupId > @LastGroupId order by GroupId limit {batchSize}";
			PatchUpperKeyScript =
				"update Ar_CommonGroup set UpperKey = upper(substr(Key, 1, 400)) where UpperKey is null;" +
				"update Ar_CommonGroupList set UpperKey = upper(substr(Key, 1, 400)) where UpperKey is null;";
		}
	}

	public class PostgreSqlActivityReportDbVersionUpdater_2_3_1_0 : SqlActivityReportDbVersionUpdater_2_3_1_0
	{
		public PostgreSqlActivityReportDbVersionUpdater_2_3_1_0()
			: base("Key")
		{
		}
	}

	/// <summary>
	/// Rebuilds the activities' hours as the SQLite version does, with PostgreSQL's date functions.
	/// </summary>
	public class PostgreSqlActivityReportDbVersionUpdater_2_4_0_0 : SqlActivityReportDbVersionUpdater_2_4_0_0
	{
		private const string StartHour = "date_trunc('hour', StartLocalTime)";

		public PostgreSqlActivityReportDbVersionUpdater_2_4_0_0()
		{
			DeleteTableContentsScript = "delete from Ar_ActivityByHour";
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
