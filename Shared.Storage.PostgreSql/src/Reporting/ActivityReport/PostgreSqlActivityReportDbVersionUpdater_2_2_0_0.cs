using Shared.Storage.Reporting.ActivityReport.Sql;

namespace Shared.Storage.PostgreSql.Reporting.ActivityReport
{
	public class PostgreSqlActivityReportDbVersionUpdater_2_2_0_0 : SqlActivityReportDbVersionUpdater_2_2_0_0
	{
		public PostgreSqlActivityReportDbVersionUpdater_2_2_0_0()
		{
			// Lets group lists be found by report and key hash.
			UpgradeScript = "create index IX_Ar_GroupList_KeyHash on Ar_GroupList(ReportId, KeyHash);";
		}
	}
}
