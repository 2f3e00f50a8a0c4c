/*
 * Describes one team in a team report, with its members, update time, sequence timestamp and extra
 * string values; null members are left out of JSON.
 */
using System.Collections.Generic;
using ManicTime.Storage;
using Newtonsoft.Json;

namespace Shared.Storage.Reporting.TeamReporting;

public class ReportTeam {
  public int TeamId { get; set; }
  public string Name { get; set; }
  [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
  public ReportTeamMember[] Members { get; set; }
  public System.DateTime UpdatedUtcTime { get; set; }
  public RandomSequence Timestamp { get; set; }
  public System.Collections.Generic.Dictionary<string, string> Other { get; set; }
}
