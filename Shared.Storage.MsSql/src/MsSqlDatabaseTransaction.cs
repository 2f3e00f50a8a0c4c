using System.Data.Common;
using Shared.Storage.Databases;

namespace Shared.Storage.MsSql
{
	public class MsSqlDatabaseTransaction : DatabaseTransaction
	{
		public MsSqlDatabaseTransaction(DbTransaction transaction) : base(transaction, c => c.Dispose())
		{
		}

		/// <summary>
		/// Bracketed, since columns such as Key are reserved words.
		/// </summary>
		protected override string QuoteIdentifier(string name) => $"[{name}]";
	}
}
