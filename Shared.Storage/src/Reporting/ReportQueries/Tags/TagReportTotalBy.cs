namespace Shared.Storage.Reporting.ReportQueries.Tags
{
	/// <summary>
	/// What the columns of a tag report are. None has no columns: TagReports rejects it.
	/// </summary>
	public enum TagReportTotalBy
	{
		None,
		All,
		HourOfDay,
		Day,
		Week,
		Month,
		Year,
		Team,
		User,
		Timeline
	}
}
