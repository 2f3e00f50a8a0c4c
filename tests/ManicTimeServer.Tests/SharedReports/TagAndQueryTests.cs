/*
 * Covers tag splitting, label detection, date parsing and the query matcher used by shared
 * reports. The matcher takes a '#'-prefixed regex over the tag combination.
 */
using System;
using System.Linq;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.ManicTimeGrammar;
using Oblatix.ManicTime.Shared.ManicTimeGrammar.QueryEvaluation;
using Oblatix.ManicTime.Shared.Tags;
using Oblatix.ManicTime.Shared.TimeSheet;
using Xunit;

namespace ManicTimeServer.Tests.SharedReports
{
    public class TagAndQueryTests
    {
        [Fact]
        public void ACombinationSplitsIntoSingleTagsOnceEachAndItsLabelsAreTheKnownLabelTags()
        {
            // The blank entry is dropped, and "project a" repeats "Project A" in another case, so
            // the first casing is kept.
            var singleTags = "Project A, Billable,  , project a, Design".GetAllSingleTagsInSingleCasingFromTagCombination();

            Assert.Equal(new[] { "Project A", "Billable", "Design" }, singleTags);
            Assert.Equal(new[] { "Billable" }, singleTags.GetLabels());
            // Only known label tags are returned; "billable2" is not one.
            Assert.Empty(TagUtil.GetAllSingleTagsInSingleCasingFromTagCombination("Project A, billable2").GetLabels());
            Assert.Equal(new Date(new DateTime(2024, 6, 1)), "2024-06-01".ToDate());
            // Only the year-month-day form parses; a slash date throws.
            Assert.Throws<FormatException>(() => "06/01/2024".ToDate());
        }

        [Fact]
        public void TheSharedReportQueryMatchesCombinationsStartingWithTheTagsInAnyCase()
        {
            // (?i:) makes the match case-insensitive and ^ anchors it at the start of the
            // combination.
            var matcher = new QueryToActivityMatcher(new MTGrammarWrapper(), "#\"(?i:^Project A, Billable)\"");

            Assert.True(matcher.IsSatisfiedBy(Activity("project a, billable"), true));
            Assert.True(matcher.IsSatisfiedBy(Activity("Project A, Billable, Design"), true));
            // The tags appear, but not at the start, so the anchor fails.
            Assert.False(matcher.IsSatisfiedBy(Activity("Design, Project A, Billable"), true));
            Assert.False(matcher.IsSatisfiedBy(Activity("Project A"), true));
            // A blank query matches every activity.
            Assert.True(new QueryToActivityMatcher(new MTGrammarWrapper(), " ").IsSatisfiedBy(Activity("Project A"), true));
            // Text without the '#' form is rejected when the matcher is built.
            Assert.Throws<FormatException>(() => new QueryToActivityMatcher(new MTGrammarWrapper(), "Project A"));
        }

        private static TimeSheetActivity Activity(string tagCombination)
        {
            var start = new DateTimeOffset(2024, 6, 1, 9, 0, 0, TimeSpan.Zero);
            // A one-hour activity at 09:00 UTC on 2024-06-01, with no notes.
            return new TimeSheetActivity(tagCombination, null, start, start.AddHours(1), new Date(start.DateTime));
        }
    }
}
