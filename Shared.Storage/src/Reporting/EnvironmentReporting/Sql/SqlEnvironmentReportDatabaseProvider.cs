/*
 * Describes the environment table once, named by the prefix followed by Environment. Its five
 * columns are EnvironmentId, DeviceName, UpdatedUtcTime, Timestamp and Other, and the SQL
 * environment report reads and writes rows by these positions.
 */
using System;
using Shared.Storage.Databases;

namespace Shared.Storage.Reporting.EnvironmentReporting.Sql
{
    public class SqlEnvironmentReportDatabaseProvider : ISqlEnvironmentReportDatabaseProvider
    {
        public SqlEnvironmentReportDatabaseProvider(string tablePrefix)
        {
            EnvironmentTable = DbTable.Create($"{tablePrefix}Environment", DbColumn.Create<string>("EnvironmentId"), DbColumn.Create<string>("DeviceName"),
                DbColumn.Create<DateTime>("UpdatedUtcTime"), DbColumn.Create<string>("Timestamp"), DbColumn.Create<string>("Other"));
        }

        public DbTable EnvironmentTable { get; }
    }
}
