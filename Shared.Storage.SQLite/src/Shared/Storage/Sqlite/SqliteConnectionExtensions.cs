using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Database;
using Microsoft.Data.Sqlite;

namespace Shared.Storage.Sqlite
{
    public static class SqliteConnectionExtensions
    {
        public static async Task<SqliteConnection> OpenAsync(this SqliteConnection connection, 
            string password, 
            bool checkPassword,
            CancellationToken cancellationToken)
        {
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);

            // A null or empty password leaves the connection unkeyed.
            if (!string.IsNullOrEmpty(password))
            {
                var quotedPassword = await connection.QuoteAsync(password, cancellationToken).ConfigureAwait(false);
                // The key must be set right after opening, before any statement reads the file.
                await connection.ExecuteNonQueryAsync($"PRAGMA key = {quotedPassword}", null, cancellationToken).ConfigureAwait(false);
            }

            if (checkPassword)
            {
                // A wrong key only fails when the file is read, so this query forces a read; limit
                // 0 keeps it from returning rows.
                await connection.ExecuteDummyQueryAsync(cancellationToken).ConfigureAwait(false);
            }

            return connection;
        }

        private static Task ExecuteDummyQueryAsync(this SqliteConnection connection, CancellationToken cancellationToken)
        {
            return connection.ExecuteNonQueryAsync("select 1 from sqlite_master limit 0", null, cancellationToken);
        }

        public static async Task<string> QuoteAsync(this SqliteConnection connection, string value, CancellationToken cancellationToken)
        {
            // The value is bound as a parameter, and SQLite returns it as a literal, for example
            // it's becomes 'it''s'.
            return (await connection.ExecuteScalarAsync("select quote(@Value)", new KeyValuePair<string, object>[] {new KeyValuePair<string, object>("Value", value)}, cancellationToken).ConfigureAwait(false)).AsString();
        }
    }
}
