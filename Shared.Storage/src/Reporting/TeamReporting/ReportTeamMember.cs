/*
 * One team member entry; a null device display name is left out of JSON.
 */
using Newtonsoft.Json;

namespace Shared.Storage.Reporting.TeamReporting;

public class ReportTeamMember {
  public int UserId { get; set; }
  [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
  public string DeviceDisplayName { get; set; }
}
