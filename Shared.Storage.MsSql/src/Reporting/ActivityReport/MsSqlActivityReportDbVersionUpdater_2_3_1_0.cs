/*
 * Passes the bracketed key column name, since Key is reserved in T-SQL.
 */
using Shared.Storage.Reporting.ActivityReport.Sql;

namespace Shared.Storage.MsSql.Reporting.ActivityReport
{
	public class MsSqlActivityReportDbVersionUpdater_2_3_1_0 : SqlActivityReportDbVersionUpdater_2_3_1_0
	{
		public MsSqlActivityReportDbVersionUpdater_2_3_1_0()
			: base("[Key]")
		{
		}
	}
}
