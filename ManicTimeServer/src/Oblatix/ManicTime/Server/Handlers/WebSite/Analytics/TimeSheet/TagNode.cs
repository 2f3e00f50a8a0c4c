using System;
using System.Collections.Generic;
using System.Linq;
using Oblatix.ManicTime.Shared.TimeSheet;

namespace Oblatix.ManicTime.Server.Handlers.WebSite.Analytics.TimeSheet
{
    /// <summary>
    /// A row of a time sheet: the activities with the same values in the chosen columns, or, for
    /// the totals node, all activities. Totals are in seconds, one per total column.
    /// </summary>
    public class TagNode
    {
        private readonly List<(TimeSheetActivity Activity, int Column)> _activities = new List<(TimeSheetActivity, int)>();

        public TagNode(string[] names, bool isTotalsNode, int columnsCount)
        {
            Names = names;
            IsTotalsNode = isTotalsNode;
            PartialTotals = new double[columnsCount];
            RoundedPartialTotals = new double[columnsCount];
        }

        /// <summary>
        /// The node's value of each chosen column; none for the totals node.
        /// </summary>
        public string[] Names { get; }

        public bool IsTotalsNode { get; }

        public double[] PartialTotals { get; }

        /// <summary>
        /// PartialTotals as UpdateRoundedTotals last rounded them; zero before.
        /// </summary>
        public double[] RoundedPartialTotals { get; private set; }

        public void Add(TimeSheetActivity activity, int column)
        {
            _activities.Add((activity, column));
            PartialTotals[column] += (activity.EndTime - activity.StartTime).TotalSeconds;
        }

        public void UpdateRoundedTotals(TimeSheetRounding rounding)
        {
            RoundedPartialTotals = rounding.RoundEachActivity
                ? PartialTotals.Select((_, i) => _activities.Where(a => a.Column == i).Sum(a => rounding.Round((a.Activity.EndTime - a.Activity.StartTime).TotalSeconds))).ToArray()
                : PartialTotals.Select(rounding.Round).ToArray();
        }

        /// <summary>
        /// The node's column values joined by the separator (", " when null); with tag names
        /// alone, the tag combination.
        /// </summary>
        public static string GetDisplayName(TagNode node, string separator)
        {
            return string.Join(separator ?? ", ", node.Names);
        }

        /// <summary>
        /// The distinct non-empty notes of the node's activities that overlap from..to (no upper
        /// bound when to is null), in start order, joined by "; ". Clock times are compared, as
        /// day columns are: 09:00+02:00 lies between 04:00 and 04:00 the next day of any offset.
        /// </summary>
        public string GetCommentsInRange(DateTimeOffset from, DateTimeOffset? to)
        {
            return string.Join("; ", _activities
                .Select(a => a.Activity)
                .Where(a => a.EndTime.DateTime > from.DateTime && (to == null || a.StartTime.DateTime < to.Value.DateTime))
                .OrderBy(a => a.StartTime)
                .Select(a => a.Notes)
                .Where(n => !string.IsNullOrEmpty(n))
                .Distinct());
        }
    }
}
