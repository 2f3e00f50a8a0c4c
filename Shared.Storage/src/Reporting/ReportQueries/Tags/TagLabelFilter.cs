/*
 * A tag label filter over a single label, which the constructor wraps in a one-item array.
 */
namespace Shared.Storage.Reporting.ReportQueries.Tags
{
	public class TagLabelFilter
	{
		public TagLabelFilter(string label, TagLabelFilterType filterType)
		{
			Labels = new[] { label };
			FilterType = filterType;
		}

		public string[] Labels { get; }

		public TagLabelFilterType FilterType { get; }
	}
}
