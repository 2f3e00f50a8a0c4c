namespace Shared.Storage.Reporting
{
    /// <summary>
    /// A report was saved by an update.
    /// </summary>
    public class ReportSaved
    {
        public ReportSaved(Report reportAfterSave)
        {
            ReportAfterSave = reportAfterSave;
        }

        public Report ReportAfterSave { get; }
    }
}
