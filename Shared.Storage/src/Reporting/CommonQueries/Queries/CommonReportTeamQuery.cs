/*
 * Team filter for report queries; TeamId may be null, and the member array is stored as given
 * without copying.
 */
using Shared.Storage.Teams;

namespace Shared.Storage.Reporting.CommonQueries.Queries
{
    public class CommonReportTeamQuery
    {
        public int? TeamId { get; }
        public TeamMember[] TeamMembers { get; }

        public CommonReportTeamQuery(int? teamId, TeamMember[] teamMembers)
        {
            TeamId = teamId;
            TeamMembers = teamMembers;
        }
    }
}
