using Shared.Storage.Reporting.ActivityReport.Sql;

namespace Shared.Storage.SQLite.Reporting.ActivityReport
{
	/// <summary>
	/// The reports database's first schema on SQLite, in a file of its own.
	/// </summary>
	public class SQLiteActivityReportDbVersionUpdater_2_0_0_0 : SqlActivityReportDbVersionUpdater_2_0_0_0
	{
		public SQLiteActivityReportDbVersionUpdater_2_0_0_0()
			: base("datetime", "blob", "text", "integer", "Key", table => $"create table {table}")
		{
		}
	}
}
