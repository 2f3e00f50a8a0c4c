/*
 * Runs one SQL statement on an already open connection: CreateCommand builds the command and its
 * parameters, and the public methods execute it and dispose of it afterwards; the connection
 * itself is neither opened nor closed here.
 */
using System.Collections.Generic;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Shared.Database
{
    /// <summary>
    /// Commands on a raw connection. Parameter names are given without the @ sign.
    /// </summary>
    public static class DbConnectionExtensions
    {
        public static async Task<int> ExecuteNonQueryAsync(this DbConnection connection, string sql, IEnumerable<KeyValuePair<string, object>> parameters, CancellationToken cancellationToken)
        {
            using (var command = CreateCommand(connection, sql, parameters))
            {
                return await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            }
        }

        public static async Task<object> ExecuteScalarAsync(this DbConnection connection, string sql, IEnumerable<KeyValuePair<string, object>> parameters, CancellationToken cancellationToken)
        {
            using (var command = CreateCommand(connection, sql, parameters))
            {
                // Returns the first column of the first row, or null when there are no rows.
                return await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
            }
        }

        private static DbCommand CreateCommand(DbConnection connection, string sql, IEnumerable<KeyValuePair<string, object>> parameters)
        {
            var command = connection.CreateCommand();
            command.CommandText = sql;
            // A null parameter list counts as no parameters.
            foreach (var parameter in parameters ?? new KeyValuePair<string, object>[0])
            {
                var dbParameter = command.CreateParameter();
                // The SQL text must refer to each parameter as @name, so the key from becomes
                // @from.
                dbParameter.ParameterName = "@" + parameter.Key;
                // A null value is sent as DBNull.Value, which ADO.NET uses to pass SQL NULL.
                dbParameter.Value = parameter.Value ?? System.DBNull.Value;
                command.Parameters.Add(dbParameter);
            }
            return command;
        }
    }
}
