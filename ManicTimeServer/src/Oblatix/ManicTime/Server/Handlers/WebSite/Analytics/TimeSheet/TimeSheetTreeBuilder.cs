using System;
using System.Collections.Generic;
using System.Linq;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.TimeSheet;

namespace Oblatix.ManicTime.Server.Handlers.WebSite.Analytics.TimeSheet
{
    /// <summary>
    /// Builds a time sheet's rows: one node per distinct value of the chosen columns, with each
    /// activity's time in the total column of its day, and a totals node over all of them.
    /// </summary>
    public class TimeSheetTreeBuilder
    {
        private readonly ColumnOption[] _columnOptions;
        private readonly bool _addTotalsNode;
        private readonly TotalsColumnGenerator _totalsColumnGenerator;
        private readonly Dictionary<string, TagNode> _nodes = new Dictionary<string, TagNode>();
        private readonly TagNode _totalsNode;

        public TimeSheetTreeBuilder(IEnumerable<ColumnOption> columnOptions, bool addTotalsNode, TotalsColumnGenerator totalsColumnGenerator)
        {
            _columnOptions = columnOptions.ToArray();
            _addTotalsNode = addTotalsNode;
            _totalsColumnGenerator = totalsColumnGenerator;
            _totalsNode = new TagNode(new string[0], true, totalsColumnGenerator.ColumnsCount);
        }

        /// <summary>
        /// Adds the activity to its node; an activity whose day no total column holds is left
        /// out.
        /// </summary>
        public void AddActivitiy(TimeSheetActivity activity)
        {
            var column = _totalsColumnGenerator.GetColumnIndex(activity.Day);
            if (column < 0)
            {
                return;
            }

            var names = _columnOptions.Select(o => GetName(o, activity)).ToArray();
            _nodes.GetOrAdd(string.Join("\n", names), _ => new TagNode(names, false, _totalsColumnGenerator.ColumnsCount)).Add(activity, column);
            _totalsNode.Add(activity, column);
        }

        /// <summary>
        /// Rounds each node's totals; the totals node sums the rounded totals of the others.
        /// </summary>
        public void UpdateRoundedTotals(TimeSheetRounding rounding)
        {
            _nodes.Values.Each(n => n.UpdateRoundedTotals(rounding));
            for (var i = 0; i < _totalsNode.RoundedPartialTotals.Length; i++)
            {
                _totalsNode.RoundedPartialTotals[i] = _nodes.Values.Sum(n => n.RoundedPartialTotals[i]);
            }
        }

        /// <summary>
        /// The totals node (when asked for) followed by the other nodes by name; empty when no
        /// activity was added.
        /// </summary>
        public List<TagNode> GetTreeList()
        {
            var nodes = _nodes.Values.OrderBy(n => TagNode.GetDisplayName(n, null), StringComparer.OrdinalIgnoreCase).ToList();
            if (_addTotalsNode && nodes.Any())
            {
                nodes.Insert(0, _totalsNode);
            }
            return nodes;
        }

        private static string GetName(ColumnOption columnOption, TimeSheetActivity activity)
        {
            switch (columnOption.ColumnType)
            {
                case ColumnType.TagNames:
                    return activity.TagCombination;
                default:
                    throw new ArgumentOutOfRangeException(nameof(columnOption), columnOption.ColumnType, null);
            }
        }
    }
}
