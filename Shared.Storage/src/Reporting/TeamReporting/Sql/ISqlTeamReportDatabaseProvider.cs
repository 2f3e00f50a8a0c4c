/*
 * Supplies the SQL table that holds the team report's team rows.
 */
using Shared.Storage.Databases;

namespace Shared.Storage.Reporting.TeamReporting.Sql;

public interface ISqlTeamReportDatabaseProvider {
  DbTable TeamTable { get; }
}
