using Shared.Storage.Reporting.ActivityReport.Sql;

namespace Shared.Storage.SQLite.Reporting.ActivityReport
{
	public class SQLiteActivityReportDbVersionUpdater_2_3_1_0 : SqlActivityReportDbVersionUpdater_2_3_1_0
	{
		/// <summary>
		/// SQLite takes the key column unquoted.
		/// </summary>
		public SQLiteActivityReportDbVersionUpdater_2_3_1_0()
			: base("Key")
		{
		}
	}
}
