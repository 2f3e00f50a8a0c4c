using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Shared.Storage.Databases
{
    /// <summary>
    /// Runs SQL on a connection or inside a transaction. Parameters are named without the @ sign;
    /// the SQL refers to them as @Name. Rows are returned as raw provider values.
    /// </summary>
    public interface IDatabaseQueryable
    {
        IEnumerable<object[]> EnumerateValues(string sql, params DbQueryParameter[] parameters);

        /// <summary>
        /// Reads the rows in batches of batchSize and hands each batch on before reading further.
        /// </summary>
        Task EnumerateValuesAsync(string sql, DbQueryParameter[] parameters, int batchSize, Func<IReadOnlyList<object[]>, CancellationToken, Task> onBatch, CancellationToken cancellationToken);

        Task<int> ExecuteNonQueryAsync(string sql, CancellationToken cancellationToken = default);

        Task<int> ExecuteNonQueryAsync(string sql, DbQueryParameter[] parameters, CancellationToken cancellationToken);

        /// <summary>
        /// Runs each query as its own command and returns the sum of the affected rows.
        /// </summary>
        Task<int> ExecuteNonQueryAsync(IEnumerable<DbQuery> queries, CancellationToken cancellationToken = default);

        /// <summary>
        /// The first column of the first row, or null when there is no row or the value is null.
        /// </summary>
        Task<object> ExecuteScalarAsync(string sql, CancellationToken cancellationToken);

        Task<object> ExecuteScalarAsync(string sql, DbQueryParameter[] parameters, CancellationToken cancellationToken);

        Task ExecuteScriptAsync(string script, CancellationToken cancellationToken = default);
    }
}
