using Shared.Storage.Reporting.ActivityReport.Sql;

namespace Shared.Storage.MsSql.Reporting.ActivityReport
{
	public class MsSqlActivityReportDbVersionUpdater_2_2_0_0 : SqlActivityReportDbVersionUpdater_2_2_0_0
	{
		public MsSqlActivityReportDbVersionUpdater_2_2_0_0()
		{
			// Lets group lists be found by report and key hash.
			UpgradeScript = "create index IX_Ar_GroupList_KeyHash on Ar_GroupList(ReportId, KeyHash);";
		}
	}
}
