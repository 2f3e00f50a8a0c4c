/*
 * Bundles one team report change: the report timestamp it applies to, plus teams to create, teams
 * to update and IDs of teams to delete.
 */
using ManicTime.Storage;

namespace Shared.Storage.Reporting.TeamReporting;

public class TeamReportUpdate {
  public RandomSequence Timestamp { get; }
  public ReportTeam[] CreateTeams { get; }
  public ReportTeam[] UpdateTeams { get; }
  public int[] DeleteTeams { get; }

  public TeamReportUpdate(RandomSequence timestamp, ReportTeam[] createTeams, ReportTeam[] updateTeams,
                          int[] deleteTeams) {
    Timestamp = timestamp;
    CreateTeams = createTeams;
    UpdateTeams = updateTeams;
    DeleteTeams = deleteTeams;
  }
}
