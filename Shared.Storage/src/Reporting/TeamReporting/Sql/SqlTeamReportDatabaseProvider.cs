/*
 * Builds the team report's table from a prefix, so the registered "Ar_" prefix gives the table
 * "Ar_Team".
 */
using System;
using Shared.Storage.Databases;

namespace Shared.Storage.Reporting.TeamReporting.Sql;

public class SqlTeamReportDatabaseProvider : ISqlTeamReportDatabaseProvider {
  public SqlTeamReportDatabaseProvider(string tablePrefix) {
    // This column order is the order SqlTeamReportDatabase writes and reads by index.
    TeamTable = DbTable.Create($"{tablePrefix}Team", DbColumn.Create<int>("TeamId"), DbColumn.Create<string>("Name"),
                              DbColumn.Create<string>("Members"), DbColumn.Create<DateTime>("UpdatedUtcTime"),
                              DbColumn.Create<string>("Timestamp"), DbColumn.Create<string>("Other"));
  }

  public DbTable TeamTable { get; }
}
