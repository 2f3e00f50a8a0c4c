using Shared.Storage.Reporting.ActivityReport.Sql;

namespace Shared.Storage.MsSql.Reporting.ActivityReport
{
	public class MsSqlActivityReportDbVersionUpdater_2_1_0_0 : SqlActivityReportDbVersionUpdater_2_1_0_0
	{
		public MsSqlActivityReportDbVersionUpdater_2_1_0_0()
		{
			UpgradeScript =
				"alter table Ar_CommonGroup add UpperKey nvarchar(400) null;" +
				"alter table Ar_CommonGroupList add UpperKey nvarchar(400) null;" +
				"create index IX_Ar_CommonGroup_UpperKey on Ar_CommonGroup(ReportGroupType, UpperKey);" +
				"create index IX_Ar_CommonGroupList_UpperKey on Ar_CommonGroupList(ReportGroupType, UpperKey);";
			// T-SQL has no limit clause, so top caps each batch, and each batch resumes after
			// @LastCommonId.
			CreateGetScript = (batchSize, tableName) => $"select top ({batchSize}) CommonId, [Key] from {tableName} where CommonId > @LastCommonId order by CommonId";
		}
	}
}
