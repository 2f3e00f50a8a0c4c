/*
 * Owner of a report timeline: a numeric id plus display and user names.
 */
namespace Shared.Storage.Reporting.CommonQueries
{
    public class CommonReportUser
    {
        public int UserId { get; set; }
        public string DisplayName { get; set; }
        public string Username { get; set; }
    }
}
