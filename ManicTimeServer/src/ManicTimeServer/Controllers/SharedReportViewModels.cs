/*
 * View models for a shared report page. SharedReportViewModel.Create turns (tag combination name,
 * TagReportResult) pairs into one report whose column headers come from the first result, with one
 * entry per pair that holds its hours per column and a color picked from its name. The table
 * models group tag-combination rows by date, and the table counts as complete according to its
 * last group. Each computed TotalHours is summed again on every read, from arrays that must be set
 * by then.
 */
using Oblatix.ManicTime.Shared.Helpers;
using Shared.Storage.Reporting.ReportQueries.Tags;
using System;
using System.Linq;
using Oblatix.ManicTime.Server.Links;
using Oblatix.ManicTime.Shared;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Shared.Storage.Reporting.CommonQueries;

namespace ManicTimeServer.Controllers
{
    public class SharedReportHomeModel
    {
        public string Title { get; set; }
        public string Settings { get; set; }
    }

    public class SharedReportViewModel
    {
        public string Name { get; set; }
        public object[] Columns { get; set; }
        public double TotalHours => TagCombinations.Sum(tc => tc.TotalHours);

        public SharedReportTagCombinationViewModel[] TagCombinations { get; set; }

        /// <summary>
        /// With an empty array, Columns is null and TagCombinations is empty. Only the first
        /// result's columns are kept, so each combination's Hours lines up with them only when
        /// every result has the same columns as the first.
        /// </summary>
        public static SharedReportViewModel Create(string name, Tuple<string, TagReportResult>[] tagReportResultByTagCombination)
        {
            return new SharedReportViewModel
            {
                Name = name,
                Columns = tagReportResultByTagCombination.FirstOrDefault()?.Item2.Columns,
                TagCombinations = tagReportResultByTagCombination
                    .Select(SharedReportTagCombinationViewModel
                        .Create)
                    .ToArray()
            };
        }
    }

    public class SharedReportTagCombinationViewModel
    {
        public string Name { get; set; }
        public double[] Hours { get; set; }
        public string Color { get; set; }
        public double TotalHours => Hours.Sum();

        public static SharedReportTagCombinationViewModel Create(Tuple<string, TagReportResult> tagReportResultByTagCombination)
        {
            var name = tagReportResultByTagCombination.Item1;
            var tagReportResult = tagReportResultByTagCombination.Item2;

            return new SharedReportTagCombinationViewModel
            {
                Name = name,
                Color = $"#{ColorHelper.ToRgbString(RandomColorGenerator.GetRandomColor(name))}",
                Hours = tagReportResult.Columns
                                    .Select((c, i) => TimeSpan.FromSeconds(tagReportResult.TotalSeconds.Sum(r => r[i])).TotalHours)
                                    .ToArray()
            };
        }
    }

    public class SharedReportTableViewModel
    {
        public SharedReportTableGroupViewModel[] Groups { get; set; }
        public bool IsComplete => GetIsComplete();

        private bool GetIsComplete()
        {
            // A table with no groups counts as complete; otherwise only the last group's flag
            // decides, and earlier groups are not checked.
            if (Groups == null || Groups.Length == 0)
            {
                return true;
            }

            return Groups.Last().IsComplete;
        }
    }

    public class SharedReportTableGroupViewModel
    {
        public DateTime Date { get; set; }
        public double TotalHours { get; set; }
        public SharedReportTableGroupItemViewModel[] Tags { get; set; }
        public bool IsComplete { get; set; }

        public SharedReportTableGroupViewModel(DateTime date, SharedReportTableGroupItemViewModel[] tags, double totalHours, bool isComplete)
        {
            Date = date;
            Tags = tags;
            TotalHours = totalHours;
            IsComplete = isComplete;
        }
    }

    public class SharedReportTableGroupItemViewModel
    {
        public string TagCombination { get; set; }
        public string Notes { get; set; }
        public double TotalHours { get; set; }

        public SharedReportTableGroupItemViewModel(string tagCombination, string notes, double totalHours)
        {
            TagCombination = tagCombination;
            Notes = notes;
            TotalHours = totalHours;
        }
    }
}
