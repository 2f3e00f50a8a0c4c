/*
 * Runs a server per database type and checks the shared report page and its JSON endpoints.
 * StoreTagsAsync stores a tag timeline and waits until the activity report has processed it. Two
 * shared reports are then created by hash, and the chart and table endpoints are queried over
 * 2024-03-04 to 03-05. The test expects the totals of the tag combinations starting with "Project
 * A".
 */
using System;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using ManicTime.Storage;
using ManicTimeServer.Tests.Reports;
using ManicTimeServer.Tests.Web;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Server.SharedReports;
using Oblatix.ManicTime.Shared;
using Shared.Storage.Reporting;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Schema;
using Xunit;

namespace ManicTimeServer.Tests.SharedReports
{
    public class SharedReportEndpointTests
    {
        /// <summary>
        /// Two days, so day grouping gives two columns, with all stored time on the first.
        /// </summary>
        private const string Dates = "from=2024-03-04&to=2024-03-05";

        [Theory, MemberData(nameof(TestServer.DatabaseTypes), MemberType = typeof(TestServer))]
        public async Task TheSharedReportPageAndItsEndpointsShowTheTagsOfTheReport(string databaseType)
        {
            using var server = new RunningServer(databaseType: databaseType);
            await StoreTagsAsync(server);
            var reports = server.Resolve<SharedReportsDatabase>();
            // The angle brackets in the name check that the page title is HTML-encoded.
            await reports.CreateSharedReportAsync(new SharedReport { Hash = "all", Name = "Project A <report>", TagCombinations = new[] { "Project A" } }, CancellationToken.None);
            await reports.CreateSharedReportAsync(new SharedReport { Hash = "billable", Name = "Billable", TagCombinations = new[] { "Project A" }, BillableFilterType = 1 }, CancellationToken.None);

            var page = await server.GetAsync("sharedReport/all");
            Assert.Contains("<title>ManicTime Server - Project A &lt;report&gt;</title>", await page.Content.ReadAsStringAsync());
            // An unknown hash is refused with 403 by the page and by both endpoints.
            foreach (var path in new[] { "sharedReport/unknown", $"sharedReport/getSharedReport?{Dates}&hash=unknown", $"sharedReport/getSharedReportTable?{Dates}&hash=unknown&maxResultCount=5" })
                Assert.Equal(HttpStatusCode.Forbidden, (await server.GetAsync(path)).StatusCode);

            var chart = await GetJsonAsync(server, $"sharedReport/getSharedReport?{Dates}&groupBy=Day&hash=all");
            Assert.Equal(2, ((JArray)chart["columns"]).Count);
            // 1 hour of "Project A, billable" plus 0.5 hour of "Project A" gives 1.5 on 03-04;
            // "Project B" is left out.
            Assert.Equal(new[] { 1.5, 0 }, chart["tagCombinations"][0]["hours"].ToObject<double[]>());
            // A colour comes back as '#' and six lowercase hex digits, although the groups were
            // stored with three-digit colours.
            Assert.Matches("^#[0-9a-f]{6}$", (string)chart["tagCombinations"][0]["color"]);
            var billable = await GetJsonAsync(server, $"sharedReport/getSharedReport?{Dates}&groupBy=None&hash=billable");
            // With BillableFilterType 1 only the billable hour remains, and groupBy None gives a
            // single value.
            Assert.Equal(new[] { 1.0 }, billable["tagCombinations"][0]["hours"].ToObject<double[]>());

            var table = await GetJsonAsync(server, $"sharedReport/getSharedReportTable?{Dates}&groupBy=Day&hash=all&maxResultCount=5");
            var tags = table["groups"].Single()["tags"];
            // Each row carries the combination, its notes and its total hours.
            Assert.Equal(new[] { "Project A, billable|spec|1", "Project A|call|0.5" }, tags.Select(t => $"{t["tagCombination"]}|{t["notes"]}|{t["totalHours"]}"));
            Assert.True((bool)table["isComplete"]);
            // A maximum of one result cuts the table to one row and marks it incomplete.
            var cut = await GetJsonAsync(server, $"sharedReport/getSharedReportTable?{Dates}&groupBy=Day&hash=all&maxResultCount=1");
            Assert.Single(cut["groups"].Single()["tags"]);
            Assert.False((bool)cut["isComplete"]);
            // A range with no data gives 204 instead of a JSON body.
            Assert.Equal(HttpStatusCode.NoContent, (await server.GetAsync("sharedReport/getSharedReportTable?from=2024-04-01&to=2024-04-02&groupBy=Day&hash=all&maxResultCount=5")).StatusCode);
        }

        /// <summary>
        /// Checks for 200 before parsing, so an error status fails here and not inside the JSON
        /// parser.
        /// </summary>
        private static async Task<JObject> GetJsonAsync(RunningServer server, string path)
        {
            var response = await server.GetAsync(path);
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            return JObject.Parse(await response.Content.ReadAsStringAsync());
        }

        /// <summary>
        /// A tag timeline with "Project A, billable" 9:00-10:00, "Project A" 10:00-10:30 and
        /// "Project B" 11:00-12:00, and its report.
        /// </summary>
        private static async Task StoreTagsAsync(RunningServer server)
        {
            // Each change gets the next sequence number, starting at 1, so the last change has the
            // highest position.
            var sequence = 0;
            Change Create(string type, int id, params (string, object)[] values) => Change.CreateNew(new RandomSequence(++sequence, 1), type, id, ActivityReportPipelineTests.Values(values));
            (string, object) Time(double from, double to)
            {
                var day = new DateTimeOffset(2024, 3, 4, 0, 0, 0, TimeSpan.Zero);
                var time = new ActivityTimeInterval(day.AddHours(from), day.AddHours(to)).CreateFieldValue();
                return (time.Key, time.Value);
            }

            // Groups 1 to 3 are tags. Lists 10 {1,2}, 11 {3} and 12 {1} are their combinations,
            // and activities 20 to 22 point at those lists.
            var changes = new[]
            {
                Create(EntityTypes.Group, 1, ("key", "Project A"), ("name", "Project A"), ("color", "f00")),
                Create(EntityTypes.Group, 2, ("key", "billable"), ("name", "billable"), ("color", "0f0")),
                Create(EntityTypes.Group, 3, ("key", "Project B"), ("name", "Project B"), ("color", "00f")),
                Create(EntityTypes.GroupList, 10, ("groupIds", new[] { 1, 2 })),
                Create(EntityTypes.GroupList, 11, ("groupIds", new[] { 3 })),
                Create(EntityTypes.GroupList, 12, ("groupIds", new[] { 1 })),
                Create(EntityTypes.Activity, 20, ("groupListId", 10), Time(9, 10), ("notes", "spec")),
                Create(EntityTypes.Activity, 21, ("groupListId", 12), Time(10, 10.5), ("notes", "call")),
                Create(EntityTypes.Activity, 22, ("groupListId", 11), Time(11, 12))
            };
            var timeline = new Timeline { TimelineKey = "tags", PublishKey = "p-tags", Name = "tags", Schema = ChangeLogSchemas.Tag, OwnerId = 1 };
            await server.AddUserAsync("ann", null);
            await server.Resolve<ITimelineService>().AddChangesAsync(timeline, changes, null, null, false, CancellationToken.None);
            // Waits up to 30 seconds for the ActivityReport of p-tags to reach the last change.
            var report = await server.Resolve<ReportService>().WaitForReportAsync("ActivityReport", "p-tags", changes.Last().ChangeId, TimeSpan.FromSeconds(30), CancellationToken.None);
            // A null report leaves the position null, so a report that never catches up fails
            // here.
            Assert.Equal(changes.Last().ChangeId, report?.SubscriptionPosition);
        }
    }
}
