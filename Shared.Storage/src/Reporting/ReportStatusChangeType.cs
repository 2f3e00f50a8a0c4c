/*
 * Kinds of status change of report generators and reports.
 */
namespace Shared.Storage.Reporting
{
    public enum ReportStatusChangeType
    {
        ReportGeneratorStarted,
        ReportGeneratorStopped,
        ReportGeneratorError,
        ReportError
    }
}
