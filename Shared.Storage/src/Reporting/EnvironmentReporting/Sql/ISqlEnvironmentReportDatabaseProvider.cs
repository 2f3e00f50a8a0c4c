/*
 * Supplies the environment table that SqlEnvironmentReportDatabase reads and writes.
 */
using Shared.Storage.Databases;

namespace Shared.Storage.Reporting.EnvironmentReporting.Sql
{
    public interface ISqlEnvironmentReportDatabaseProvider
    {
        DbTable EnvironmentTable { get; }
    }
}
