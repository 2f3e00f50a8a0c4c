/*
 * Wraps a DbTransaction for the shared layer, handing the base a dispose callback.
 */
using System.Data.Common;
using Shared.Storage.Databases;

namespace Shared.Storage.PostgreSql
{
    public class PostgreSqlDatabaseTransaction : DatabaseTransaction
    {
        public PostgreSqlDatabaseTransaction(DbTransaction transaction) : base(transaction, c => c.Dispose())
        {
        }
    }
}
