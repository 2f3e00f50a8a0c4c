/*
 * Stores the team report in one SQL table, one row per team, through the report mirror base class.
 * This class only supplies the table, the row conversions and the DTO factory. Updates hand the
 * base the update's timestamp and a callback that writes deleted, changed and created rows. Reads
 * rebuild each ReportTeam by column index and parse the JSON columns. ToRow and GetTeamsAsync must
 * keep the column order of the provider's TeamTable.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ManicTime.Storage;
using Newtonsoft.Json;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Json;
using Shared.Storage.Databases;
using Shared.Storage.Databases.Sql;
using Shared.Storage.DocumentDb;
using Shared.Storage.Reporting.Sql;

namespace Shared.Storage.Reporting.TeamReporting.Sql;

/// <summary>
/// The team report: one row per team, members as JSON.
/// </summary>
public class SqlTeamReportDatabase : SqlReportMirrorDatabase<TeamReportDto>, ITeamReportDatabase {
  readonly ISqlTeamReportDatabaseProvider _provider;

  /// <summary>
  /// The base gets the report kind "TeamReport", a factory for the DTO that holds report name and
  /// timestamp, and a selector that reads the timestamp back.
  /// </summary>
  public SqlTeamReportDatabase(string reportName, ISqlDatabase database, ISqlTeamReportDatabaseProvider provider,
                               SqlDocumentDatabase documentDatabase)
    : base("TeamReport", reportName, database, documentDatabase,
           (name, timestamp) => new TeamReportDto { ReportName = name, Timestamp = timestamp }, d => d.Timestamp) {
    _provider = provider;
  }

  /// <summary>
  /// Both team lists are converted to rows before the write callback runs; deleted teams go in as
  /// their ids.
  /// </summary>
  public Task<RandomSequence> UpdateReportAsync(TeamReportUpdate update, CancellationToken cancellationToken) =>
    UpdateReportAsync(update.Timestamp, t => WriteRowsAsync(t, _provider.TeamTable, update.DeleteTeams,
                                                            update.UpdateTeams.Select(ToRow).ToArray(),
                                                            update.CreateTeams.Select(ToRow).ToArray(), cancellationToken),
                      cancellationToken);

  public Task DeleteReportAsync(RandomSequence timestamp, CancellationToken cancellationToken) =>
    DeleteReportAsync(timestamp, new[] { _provider.TeamTable }, cancellationToken);

  /// <summary>
  /// Indexes 0 to 5 follow TeamId, Name, Members, UpdatedUtcTime, Timestamp, Other as declared by
  /// SqlTeamReportDatabaseProvider.
  /// </summary>
  public Task<ReportTeam[]> GetTeamsAsync(CancellationToken cancellationToken) =>
    GetRowsAsync(_provider.TeamTable, r => new ReportTeam {
      TeamId = r[0].AsInt32(),
      Name = r[1].AsString(),
      Members = JsonConvert.DeserializeObject<ReportTeamMember[]>(r[2].AsString()),
      UpdatedUtcTime = r[3].AsUtcDateTime(),
      Timestamp = RandomSequence.Parse(r[4].AsString()),
      Other = JsonConvert.DeserializeObject<Dictionary<string, string>>(r[5].AsString())
    }, cancellationToken);

  /// <summary>
  /// SpecifyKind keeps the clock value and only drops the UTC kind before writing; GetTeamsAsync
  /// restores it with AsUtcDateTime.
  /// </summary>
  static DbRow ToRow(ReportTeam t) =>
    DbRow.Create(t.TeamId, t.Name, JsonConvert.SerializeObject(t.Members, JsonSettings.Default),
                 DateTime.SpecifyKind(t.UpdatedUtcTime, DateTimeKind.Unspecified), t.Timestamp.Format(),
                 JsonConvert.SerializeObject(t.Other, JsonSettings.Default));
}
