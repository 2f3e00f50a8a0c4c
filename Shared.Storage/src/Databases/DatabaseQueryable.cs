/*
 * Turns each IDatabaseQueryable call into an ADO.NET command built by CreateCommand, which sets
 * the SQL, enlists the command in the transaction (null for a plain connection) and binds
 * parameters through AddParameter. Commands and readers are disposed as each call ends, so no
 * reader stays open between calls. Subclasses adapt it to a dialect by overriding QuoteIdentifier,
 * AddParameter and ExecuteScriptAsync, while DatabaseConnection and DatabaseTransaction supply the
 * connection and transaction.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Shared.Storage.Databases
{
    /// <summary>
    /// Runs the queries of IDatabaseQueryable as ADO.NET commands on a connection, inside the
    /// transaction when there is one.
    /// </summary>
    public abstract class DatabaseQueryable : IDatabaseQueryable
    {
        protected DatabaseQueryable(DbConnection connection, DbTransaction transaction)
        {
            Connection = connection;
            Transaction = transaction;
        }

        public DbConnection Connection { get; }

        protected DbTransaction Transaction { get; }

        public IEnumerable<object[]> EnumerateValues(string sql, params DbQueryParameter[] parameters)
        {
            // Every row is read into a list before returning, so the reader is closed before the
            // caller iterates and the whole result is held in memory at once.
            var rows = new List<object[]>();
            using (var command = CreateCommand(sql, parameters))
            using (var reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    rows.Add(ReadRow(reader));
                }
            }
            return rows;
        }

        public async Task EnumerateValuesAsync(string sql, DbQueryParameter[] parameters, int batchSize, Func<IReadOnlyList<object[]>, CancellationToken, Task> onBatch, CancellationToken cancellationToken)
        {
            using (var command = CreateCommand(sql, parameters))
            using (var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false))
            {
                var batch = new List<object[]>();
                while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                {
                    batch.Add(ReadRow(reader));
                    // Example: batchSize 3 and 7 rows give batches of 3, 3 and 1; with batchSize 0
                    // or below the count never matches after an Add, so all rows arrive in the
                    // single final batch.
                    if (batch.Count == batchSize)
                    {
                        await onBatch(batch, cancellationToken).ConfigureAwait(false);
                        // A new list is made instead of calling Clear, so the list already handed
                        // to onBatch is never changed afterwards.
                        batch = new List<object[]>();
                    }
                }
                // The remainder is sent only when there is one, so an empty result never calls
                // onBatch.
                if (batch.Count > 0)
                {
                    await onBatch(batch, cancellationToken).ConfigureAwait(false);
                }
            }
        }

        public Task<int> ExecuteNonQueryAsync(string sql, CancellationToken cancellationToken = default)
        {
            return ExecuteNonQueryAsync(sql, new DbQueryParameter[0], cancellationToken);
        }

        public async Task<int> ExecuteNonQueryAsync(string sql, DbQueryParameter[] parameters, CancellationToken cancellationToken)
        {
            using (var command = CreateCommand(sql, parameters))
            {
                return await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            }
        }

        public async Task<int> ExecuteNonQueryAsync(IEnumerable<DbQuery> queries, CancellationToken cancellationToken = default)
        {
            var affected = 0;
            // Queries run one after another on the same connection; if one throws, the earlier
            // ones have already executed and no sum is returned.
            foreach (var query in queries)
            {
                affected += await ExecuteNonQueryAsync(query.Sql, query.Parameters, cancellationToken).ConfigureAwait(false);
            }
            return affected;
        }

        public Task<object> ExecuteScalarAsync(string sql, CancellationToken cancellationToken)
        {
            return ExecuteScalarAsync(sql, new DbQueryParameter[0], cancellationToken);
        }

        public async Task<object> ExecuteScalarAsync(string sql, DbQueryParameter[] parameters, CancellationToken cancellationToken)
        {
            using (var command = CreateCommand(sql, parameters))
            {
                var value = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
                // A null column value arrives as DBNull and is turned into null here.
                return value is DBNull ? null : value;
            }
        }

        public virtual Task ExecuteScriptAsync(string script, CancellationToken cancellationToken = default)
        {
            // By default the whole script is sent as a single command.
            return ExecuteNonQueryAsync(script, cancellationToken);
        }

        public async Task InsertRowsAsync(DbTable table, DbRow[] rows, CancellationToken cancellationToken)
        {
            // Example: table "T" with columns Id and Name gives "insert into T(Id, Name)
            // values(@V0, @V1)"; the table name is written as is, and only column names pass
            // through QuoteIdentifier.
            var sql = $"insert into {table.Name}({string.Join(", ", table.Columns.Select(c => QuoteIdentifier(c.Name)))}) " +
                      $"values({string.Join(", ", table.Columns.Select((c, i) => "@V" + i))})";
            foreach (var row in rows)
            {
                // Values are matched to columns by position and typed by the column, so a null
                // value still gets its DbType. A row with fewer values than columns throws
                // IndexOutOfRangeException, and extra values are ignored. Each row runs as its own
                // command.
                var parameters = table.Columns.Select((c, i) => new DbQueryParameter("V" + i, row.Values[i], c.Type)).ToArray();
                await ExecuteNonQueryAsync(sql, parameters, cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// A column name as the database needs it written in SQL.
        /// </summary>
        protected virtual string QuoteIdentifier(string name)
        {
            // The base implementation writes names unquoted.
            return name;
        }

        protected virtual void AddParameter(DbCommand command, DbQueryParameter parameter)
        {
            var dbParameter = command.CreateParameter();
            // DbQueryParameter names carry no @ sign, so it is added here to match @Name in the
            // SQL.
            dbParameter.ParameterName = "@" + parameter.Name;
            dbParameter.Value = parameter.Value ?? DBNull.Value;
            // DbType is set only for null values of a mapped type; for example Create<int?>("X",
            // null) sends DBNull as Int32. Non-null values, and unmapped types such as Guid, are
            // left to the provider.
            if (parameter.Value == null && parameter.Type != null && DbTypes.TryGetValue(parameter.Type, out var dbType))
            {
                dbParameter.DbType = dbType;
            }
            command.Parameters.Add(dbParameter);
        }

        private DbCommand CreateCommand(string sql, IEnumerable<DbQueryParameter> parameters)
        {
            var command = Connection.CreateCommand();
            command.CommandText = sql;
            command.Transaction = Transaction;
            // A null parameter collection binds no parameters.
            foreach (var parameter in parameters ?? Enumerable.Empty<DbQueryParameter>())
            {
                AddParameter(command, parameter);
            }
            return command;
        }

        private static object[] ReadRow(DbDataReader reader)
        {
            // GetValues fills one slot per column in select order, with DBNull for null values.
            var values = new object[reader.FieldCount];
            reader.GetValues(values);
            return values;
        }

        private static readonly Dictionary<Type, DbType> DbTypes = new Dictionary<Type, DbType>
        {
            { typeof(int), DbType.Int32 }, { typeof(long), DbType.Int64 }, { typeof(byte), DbType.Byte },
            { typeof(bool), DbType.Boolean }, { typeof(string), DbType.String }, { typeof(DateTime), DbType.DateTime },
            { typeof(byte[]), DbType.Binary }, { typeof(double), DbType.Double }
        };
    }
}
