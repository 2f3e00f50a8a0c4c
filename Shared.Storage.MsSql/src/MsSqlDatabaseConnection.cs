using System.Data.Common;
using Shared.Storage.Databases;

namespace Shared.Storage.MsSql
{
	public class MsSqlDatabaseConnection : DatabaseConnection
	{
		public MsSqlDatabaseConnection(DbConnection connection) : base(connection, c => c.Dispose())
		{
		}

		/// <summary>
		/// Bracketed, since columns such as Key are reserved words.
		/// </summary>
		protected override string QuoteIdentifier(string name) => $"[{name}]";
	}
}
