namespace Shared.Storage.Reporting.Sql
{
    /// <summary>
    /// A report row: the report and the id its rows are stored under.
    /// </summary>
    public class SqlReport
    {
        public SqlReport(int reportId, Report report)
        {
            ReportId = reportId;
            Report = report;
        }

        public int ReportId { get; }

        public Report Report { get; }
    }
}
