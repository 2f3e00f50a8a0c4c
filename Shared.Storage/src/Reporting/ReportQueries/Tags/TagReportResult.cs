using Shared.Storage.Reporting.ActivityReport;

namespace Shared.Storage.Reporting.ReportQueries.Tags
{
	/// <summary>
	/// TotalSeconds[row][column] is the time of Rows[row] in Columns[column], in seconds.
	/// </summary>
	public class TagReportResult
	{
		public object[] Columns { get; set; }
		public ActivityReportCommonGroupList[] Rows { get; set; }
		public long[][] TotalSeconds { get; set; }
	}
}
