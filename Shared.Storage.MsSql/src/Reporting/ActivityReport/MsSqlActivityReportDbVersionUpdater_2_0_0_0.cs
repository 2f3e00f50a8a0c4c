using Shared.Storage.Reporting.ActivityReport.Sql;

namespace Shared.Storage.MsSql.Reporting.ActivityReport
{
	/// <summary>
	/// The reports database's first schema on MS SQL Server; the document store's tables may
	/// already be there when the reports share the core database.
	/// </summary>
	public class MsSqlActivityReportDbVersionUpdater_2_0_0_0 : SqlActivityReportDbVersionUpdater_2_0_0_0
	{
		public MsSqlActivityReportDbVersionUpdater_2_0_0_0()
			: base("datetime2", "varbinary(max)", "nvarchar(max)", "bit", "[Key]", table => $"if object_id('{table}') is null create table {table}")
		{
		}
	}
}
