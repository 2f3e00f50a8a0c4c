/*
 * Names the Day and Year group time tables that ActivityReportTimeTableRule keys.
 */
namespace Shared.Storage.Reporting.ActivityReport.Sql
{
    public enum ActivityReportTimeGrouping
    {
        Day,
        Year
    }
}
