using Shared.Storage.Reporting.Sql;

namespace Shared.Storage.MsSql.Reporting
{
	/// <summary>
	/// The entity SQL on MS SQL Server, where Key is a reserved word.
	/// </summary>
	public class MsSqlEntityReportDatabaseProvider : SqlEntityReportDatabaseProvider
	{
		public MsSqlEntityReportDatabaseProvider(string tablePrefix)
			: base(tablePrefix)
		{
		}

		protected override string KeyColumn => "[Key]";
	}
}
