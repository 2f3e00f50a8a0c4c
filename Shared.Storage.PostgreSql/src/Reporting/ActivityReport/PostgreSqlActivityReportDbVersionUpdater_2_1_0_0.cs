using Shared.Storage.Reporting.ActivityReport.Sql;

namespace Shared.Storage.PostgreSql.Reporting.ActivityReport
{
	public class PostgreSqlActivityReportDbVersionUpdater_2_1_0_0 : SqlActivityReportDbVersionUpdater_2_1_0_0
	{
		public PostgreSqlActivityReportDbVersionUpdater_2_1_0_0()
		{
			UpgradeScript =
				"alter table Ar_CommonGroup add column UpperKey varchar(400) null;" +
				"alter table Ar_CommonGroupList add column UpperKey varchar(400) null;" +
				"create index IX_Ar_CommonGroup_UpperKey on Ar_CommonGroup(ReportGroupType, UpperKey);" +
				"create index IX_Ar_CommonGroupList_UpperKey on Ar_CommonGroupList(ReportGroupType, UpperKey);";
			// Each batch resumes after @LastCommonId in CommonId order and stops at batchSize
			// rows.
			CreateGetScript = (batchSize, tableName) => $"select CommonId, Key from {tableName} where CommonId > @LastCommonId order by CommonId limit {batchSize}";
		}
	}
}
