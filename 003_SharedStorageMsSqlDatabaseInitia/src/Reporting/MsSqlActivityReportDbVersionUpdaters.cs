using Shared.Storage.Reporting.ActivityReport.Sql;

namespace Shared.Storage.MsSql.Reporting
{
	/// <summary>
	/// The reports database's first schema on MS SQL Server; the document store's tables may
	/// already be there when the reports share the core database.
	/// </summary>
	public class MsSqlActivityReportDbVersionUpdater_2_0_0_0 : SqlActivityReportDbVersionUpdater_2_0_0_0
	{
		public MsSqlActivityReportDbVersionUpdater_2_0_0_0()
			: base("datetime2", "varbinary(max)", "nvarchar(max)", "bit", "[Key]", table => $"if object_id('{table}') is null create table {table}")
		{
		}
	}

	public class MsSqlActivityReportDbVersionUpdater_2_1_0_0 : SqlActivityReportDbVersionUpdater_2_1_0_0
	{
		public MsSqlActivityReportDbVersionUpdater_2_1_0_0()
		{
			UpgradeScript =
				"alter table Ar_CommonGroup add UpperKey nvarchar(400) null;" +
				"alter table Ar_CommonGroupList add UpperKey nvarchar(400) null;" +
				"create index IX_Ar_CommonGroup_UpperKey on Ar_CommonGroup(ReportGroupType, UpperKey);" +
				"create index IX_Ar_CommonGroupList_UpperKey on Ar_CommonGroupList(ReportGroupType, UpperKey);";
			CreateGetScript = (batchSize, tableName) => $"select top ({batchSize}) CommonId, [Key] from {tableName} where CommonId > @LastCommonId order by CommonId";
		}
	}

	public class MsSqlActivityReportDbVersionUpdater_2_2_0_0 : SqlActivityReportDbVersionUpdater_2_2_0_0
	{
		public MsSqlActivityReportDbVersionUpdater_2_2_0_0()
		{
			UpgradeScript = "create index IX_Ar_GroupList_KeyHash on Ar_GroupList(ReportId, KeyHash);";
		}
	}

	public class MsSqlActivityReportDbVersionUpdater_2_3_0_0 : SqlActivityReportDbVersionUpdater_2_3_0_0
	{
		public MsSqlActivityReportDbVersionUpdater_2_3_0_0()
		{
			CreateGetScript = batchSize => $"select top ({batchSize}) ReportId, GroupId, Name, coalesce(Other, '{{}}') from Ar_Group " +
				"where ReportId = @ReportId and GroupId > @LastGroupId order by GroupId";
			PatchUpperKeyScript =
				"update Ar_CommonGroup set UpperKey = upper(substring([Key], 1, 400)) where UpperKey is null;" +
				"update Ar_CommonGroupList set UpperKey = upper(substring([Key], 1, 400)) where UpperKey is null;";
		}
	}

	public class MsSqlActivityReportDbVersionUpdater_2_3_1_0 : SqlActivityReportDbVersionUpdater_2_3_1_0
	{
		public MsSqlActivityReportDbVersionUpdater_2_3_1_0()
			: base("[Key]")
		{
		}
	}

	/// <summary>
	/// Rebuilds the activities' hours as the SQLite version does, with T-SQL's date functions.
	/// </summary>
	public class MsSqlActivityReportDbVersionUpdater_2_4_0_0 : SqlActivityReportDbVersionUpdater_2_4_0_0
	{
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
