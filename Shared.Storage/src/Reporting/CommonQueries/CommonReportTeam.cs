/*
 * A team with its id, name and members, as used in report queries.
 */
using Shared.Storage.Teams;

namespace Shared.Storage.Reporting.CommonQueries
{
    public class CommonReportTeam
    {
        public int TeamId { get; set; }
        public string Name { get; set; }
        public TeamMember[] Members { get; set; }
    }
}
