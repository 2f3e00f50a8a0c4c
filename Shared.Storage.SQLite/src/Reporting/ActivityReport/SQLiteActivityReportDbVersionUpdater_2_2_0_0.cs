using Shared.Storage.Reporting.ActivityReport.Sql;

namespace Shared.Storage.SQLite.Reporting.ActivityReport
{
	/// <summary>
	/// Adds the index that finds a report's group lists by key.
	/// </summary>
	public class SQLiteActivityReportDbVersionUpdater_2_2_0_0 : SqlActivityReportDbVersionUpdater_2_2_0_0
	{
		public SQLiteActivityReportDbVersionUpdater_2_2_0_0()
		{
			UpgradeScript = "create index IX_Ar_GroupList_KeyHash on Ar_GroupList(ReportId, KeyHash);";
		}
	}
}
