/*
 * Keeps the team report in step with the in-memory team cache. It supplies the mirror base class
 * with the cache's current teams, a conversion into report rows, and the report database's
 * timestamp, read, update and delete calls. Teams are matched by TeamId and compared by their
 * Timestamp.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ManicTime.Storage;
using Shared.Storage.Teams;

namespace Shared.Storage.Reporting.TeamReporting;

/// <summary>
/// Mirrors the team cache into the team report.
/// </summary>
public class TeamReportUpdater : MirrorReportUpdater<int, Team, ReportTeam> {
  readonly ITeamReportDatabase _teamReportDatabase;
  readonly TeamCache _teamCache;

  /// <summary>
  /// Cache teams and report teams are both keyed by TeamId, and both give their Timestamp for
  /// comparison.
  /// </summary>
  public TeamReportUpdater(ITeamReportDatabase teamReportDatabase, TeamCache teamCache)
    : base(t => t.TeamId, t => t.TeamId, t => t.Timestamp, t => t.Timestamp) {
    _teamReportDatabase = teamReportDatabase;
    _teamCache = teamCache;
  }

  /// <summary>
  /// Reads the cache at call time, so each run works from the teams the cache holds then.
  /// </summary>
  protected override Team[] GetValues() => _teamCache.Teams;

  /// <summary>
  /// DeviceName becomes DeviceDisplayName. Other always starts empty, so it is written as an empty
  /// JSON object.
  /// </summary>
  protected override ReportTeam CreateReportValue(Team team) => new ReportTeam {
    TeamId = team.TeamId,
    Name = team.Name,
    Members = team.Members.Select(m => new ReportTeamMember { UserId = m.UserId, DeviceDisplayName = m.DeviceName }).ToArray(),
    UpdatedUtcTime = team.UpdatedUtcTime,
    Timestamp = team.Timestamp,
    Other = new Dictionary<string, string>()
  };

  protected override Task<RandomSequence> GetReportTimestampAsync(CancellationToken cancellationToken) => _teamReportDatabase.GetReportTimestampAsync(cancellationToken);

  protected override Task<ReportTeam[]> GetReportValuesAsync(CancellationToken cancellationToken) => _teamReportDatabase.GetTeamsAsync(cancellationToken);

  protected override Task<RandomSequence> UpdateReportAsync(RandomSequence timestamp, ReportTeam[] create, ReportTeam[] update, int[] delete, CancellationToken cancellationToken) =>
    _teamReportDatabase.UpdateReportAsync(new TeamReportUpdate(timestamp, create, update, delete), cancellationToken);

  protected override Task DeleteReportAsync(RandomSequence timestamp, CancellationToken cancellationToken) => _teamReportDatabase.DeleteReportAsync(timestamp, cancellationToken);
}
