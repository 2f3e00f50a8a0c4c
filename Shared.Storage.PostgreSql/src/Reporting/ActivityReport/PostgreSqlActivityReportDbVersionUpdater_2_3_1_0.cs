/*
 * Passes the key column name unquoted, since Key is not reserved in PostgreSQL.
 */
using Shared.Storage.Reporting.ActivityReport.Sql;

namespace Shared.Storage.PostgreSql.Reporting.ActivityReport
{
	public class PostgreSqlActivityReportDbVersionUpdater_2_3_1_0 : SqlActivityReportDbVersionUpdater_2_3_1_0
	{
		public PostgreSqlActivityReportDbVersionUpdater_2_3_1_0()
			: base("Key")
		{
		}
	}
}
