namespace Shared.Storage.Reporting.ReportQueries.Tags
{
	/// <summary>
	/// The values are stored with shared reports (BillableFilterType): 1 means only combinations
	/// holding the labels.
	/// </summary>
	public enum TagLabelFilterType
	{
		NoFilter = 0,
		ShouldContainOnly = 1,
		ShouldNotContain = 2
	}
}
