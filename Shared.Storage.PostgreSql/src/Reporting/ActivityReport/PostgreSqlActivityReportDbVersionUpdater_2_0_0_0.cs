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
}
