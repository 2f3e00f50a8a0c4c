/*
 * Checks the editing rules with no server: cutting a selection out of activities, the two
 * tag-saving modes and team membership. All times carry a +1 hour offset, so the tests also show
 * that offsets survive a cut.
 */
using System;
using System.Linq;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Tags;
using Shared.Storage.Reporting.ActivityReport;
using Shared.Storage.Tagging;
using Shared.Storage.Teams;
using Shared.Storage.TimelineEntities;
using Shared.Storage.Timelines.ChangeLogs;
using Xunit;

namespace ManicTimeServer.Tests.Editing
{
    public class EditingRuleTests
    {
        private static readonly DateTime Day = new DateTime(2024, 3, 4);
        private static readonly TimeSpan Offset = TimeSpan.FromHours(1);

        [Fact]
        public void ASelectionCutKeepsTheFirstPieceAndMakesTheOthersNew()
        {
            var activities = new[] { Activity(1, 10, 12), Activity(2, 13, 14), Activity(3, 15, 16) };
            var selections = new[] { Interval.Create(Day.AddHours(10.5), Day.AddHours(11)), Interval.Create(Day.AddHours(12.5), Day.AddHours(14.5)) };

            // Activity 1 (10-12) meets the selection 10:30-11:00. Activity 2 (13-14) lies wholly
            // inside 12:30-14:30, and activity 3 (15-16) meets neither. So 1 gets an Update to
            // 10:00-10:30 and a New piece 11:00-12:00 tied to id 1, 2 gets a Delete, and 3 is
            // untouched.
            var operations = ActivityServiceChangeGeneratorHelper.GetDeleteActivitiesInSelectionChangeOperations(activities, selections);

            var update = Assert.Single(operations[ChangeType.Update]);
            Assert.Equal((1, Day.AddHours(10), Day.AddHours(10.5)), (update.Item1, update.Item2.DateTime, update.Item3.DateTime));
            var created = Assert.Single(operations[ChangeType.New]);
            Assert.Equal((1, Day.AddHours(11), Day.AddHours(12)), (created.Item1, created.Item2.DateTime, created.Item3.DateTime));
            Assert.Equal(2, Assert.Single(operations[ChangeType.Delete]).Item1);
            Assert.Equal(Offset, created.Item2.Offset);
        }

        [Fact]
        public void SavedTagsOverwriteExistingTimeOrOnlyFillItsGaps()
        {
            var existing = new[] { Tag(1, "a", 9, 11) };
            var toSave = new[] { Tag(null, "b", 10, 12) };

            // The existing tag a covers 9-11 and the new tag b covers 10-12. Overwrite trims a to
            // 9-10 under id 1 and saves b as 10-12. FillBlanks only puts b into the free hour
            // 11-12, and neither mode deletes.
            var overwrite = TagServiceHelper.GetActivitiyUpdates(existing, toSave, TagMode.Overwrite);
            var fillBlanks = TagServiceHelper.GetActivitiyUpdates(existing, toSave, TagMode.FillBlanks);

            Assert.Equal(new[] { ("a", 9.0, 10.0, (int?)1), ("b", 10.0, 12.0, null) }, Describe(overwrite));
            Assert.Equal(new[] { ("b", 11.0, 12.0, (int?)null) }, Describe(fillBlanks));
            Assert.Empty(overwrite.ActivitiesToDelete);
        }

        [Fact]
        public void AnAllDevicesMemberTakesTheUsersDeviceMembersPlace()
        {
            // The repeated (1, "PC") member is added once, which leaves 2 members, and user 1 on
            // "PC" does not include their "Laptop".
            var team = Team.CreateNew("T").AddMembers(new TeamMember(1, "PC"), new TeamMember(2, "PC"), new TeamMember(1, "PC"));

            Assert.Equal(2, team.Members.Length);
            Assert.False(team.Includes(1, "Laptop"));

            // Adding (1, null) takes the place of (1, "PC"), so user 1 is included on any device.
            // UpdateName with the unchanged name returns the same instance.
            team = team.AddMembers(new TeamMember(1, null)).RemoveMember(2);

            Assert.Equal(new TeamMember(1, null), Assert.Single(team.Members));
            Assert.True(team.Includes(1, "Laptop"));
            Assert.Same(team, team.UpdateName("T"));
        }

        private static ActivityReportActivity Activity(int id, double fromHour, double toHour) => new ActivityReportActivity
        {
            ActivityId = id,
            StartTime = new DateTimeOffset(Day.AddHours(fromHour), Offset),
            EndTime = new DateTimeOffset(Day.AddHours(toHour), Offset)
        };

        private static TagActivityToSave Tag(int? id, string tags, double fromHour, double toHour) =>
            new TagActivityToSave(id, tags, null, new ActivityTimeInterval(new DateTimeOffset(Day.AddHours(fromHour), Offset), new DateTimeOffset(Day.AddHours(toHour), Offset)));

        /// <summary>
        /// Turns the saved activities into (tags, start hour, end hour, id), counting hours from
        /// Day in local time and ordering by start.
        /// </summary>
        private static (string, double, double, int?)[] Describe(TagServiceActivityUpdates updates) => updates.ActivitiesToSave
            .Select(a => (a.TagCombination, (a.TimeInterval.StartLocal - Day).TotalHours, (a.TimeInterval.EndLocal - Day).TotalHours, a.ActivityId))
            .OrderBy(a => a.Item2).ToArray();
    }
}
