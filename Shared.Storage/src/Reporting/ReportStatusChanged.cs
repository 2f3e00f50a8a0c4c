/*
 * Immutable event describing a report generator's status change, published by
 * ReportUpdateController; for start and stop events both TimelinePublishKey and Exception are
 * null.
 */
using System;

namespace Shared.Storage.Reporting
{
	public class ReportStatusChanged
	{
		public ReportStatusChangeType ChangeType { get; }
		public IReportGenerator ReportGenerator { get; }
		public string TimelinePublishKey { get; }
		public Exception Exception { get; }

		public ReportStatusChanged(ReportStatusChangeType changeType, IReportGenerator reportGenerator, string timelinePublishKey, Exception exception)
		{
			ChangeType = changeType;
			ReportGenerator = reportGenerator;
			TimelinePublishKey = timelinePublishKey;
			Exception = exception;
		}
	}
}
