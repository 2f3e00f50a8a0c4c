/*
 * Serves shared tag reports addressed by a hash; each action looks the report up by that hash and
 * returns 403 when none is found. Get renders the SharedReport page with a trimmed copy of the
 * server settings. GetSharedReport runs one tag report per stored tag combination.
 * GetSharedReportTable builds a time sheet from the activities of each timeline in the report
 * query that match the first combination. It feeds those activities into a TimeSheetTreeBuilder,
 * rounds the totals, then slices the nodes into one group per totals column, capped by
 * maxResultCount.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Handlers;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Tags.Labels;
using Oblatix.ManicTime.Server.Handlers.WebSite.Analytics;
using Oblatix.ManicTime.Server.Handlers.WebSite.Analytics.TimeSheet;
using Oblatix.ManicTime.Server.Serialization.Json;
using Oblatix.ManicTime.Server.Settings;
using Microsoft.AspNetCore.Mvc;
using Oblatix.ManicTime.Server.SharedReports;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.ManicTimeGrammar;
using Oblatix.ManicTime.Shared.ManicTimeGrammar.QueryEvaluation;
using Oblatix.ManicTime.Shared.TimeSheet;
using Shared.Storage.Reporting;
using Shared.Storage.Reporting.CommonQueries;
using Shared.Storage.Reporting.ReportQueries;
using Shared.Storage.Reporting.ReportQueries.Tags;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.Diagnostics;
using Shared.Storage.Users;

namespace ManicTimeServer.Controllers
{
    [Route("sharedReport")]
    public class SharedReportController : Controller
    {
        private readonly IServerSettingsService _settingsService;
        private readonly SharedReportsDatabase _sharedReportsDatabase;
        private readonly TagReports _tagReports;
        private readonly AnalyticsService _analyticsService;
        private readonly MTGrammarWrapper _queryParser;
        private readonly TimeSheetActivityReader _timeSheetActivityReader;
        private readonly IUserDatabase _userDatabase;
        private readonly ITimelineService _timelineService;
        private readonly TimelineEnvironmentDatabase _timelineEnvironmentDatabase;

        public SharedReportController(IServerSettingsService settingsService,
            SharedReportsDatabase sharedReportsDatabase,
            TagReports tagReports,
            AnalyticsService analyticsService,
            MTGrammarWrapper queryParser,
            TimeSheetActivityReader timeSheetActivityReader,
            IUserDatabase userDatabase,
            ITimelineService timelineService,
            TimelineEnvironmentDatabase timelineEnvironmentDatabase)
        {
            _settingsService = settingsService;
            _sharedReportsDatabase = sharedReportsDatabase;
            _tagReports = tagReports;
            _analyticsService = analyticsService;
            _queryParser = queryParser;
            _timeSheetActivityReader = timeSheetActivityReader;
            _userDatabase = userDatabase;
            _timelineService = timelineService;
            _timelineEnvironmentDatabase = timelineEnvironmentDatabase;
        }

        [HttpGet]
        [Route("{id}")]
        public async Task<IActionResult> Get(string id)
        {
            // An unknown hash gives 403 rather than 404, as in the other actions.
            var sharedReport = await _sharedReportsDatabase.GetSharedReportByHashAsync(id, CancellationToken.None);
            if (sharedReport == null)
            {
                return new StatusCodeResult(403);
            }
            
            ServerSettings serverSettings = await _settingsService.GetAsync(CancellationToken.None);
            // The copy drops the same sections as the home page, plus the custom work time
            // settings, before it is serialized into the page.
            ServerSettings settings = new ServerSettings(serverSettings);
            settings.MailingSettings = null;
            settings.ActiveTimeSettings = null;
            settings.Setup = null;
            settings.CustomWorkTimeSettings = null;
            var sharedReportHomeModel = new SharedReportHomeModel()
            {
                Title = sharedReport.Name,
                Settings = JsonSerializer.Serialize(settings)
            };
            return View("SharedReport", sharedReportHomeModel);
        }

        [HttpGet]
        [Route("getSharedReport")]
        public async Task<IActionResult> GetSharedReport(string from, string to, string groupBy, string hash)
        {
            var sharedReport = await _sharedReportsDatabase.GetSharedReportByHashAsync(hash, CancellationToken.None);
            if (sharedReport == null)
            {
                return new StatusCodeResult(403);
            }

            // An unknown or missing groupBy, or a number, falls back to daily totals; None, which
            // the tag report cannot group by, gives one total column as the table does.
            TagReportTotalBy totalBy;
            if (!Enum.TryParse<TagReportTotalBy>(groupBy, out totalBy) || !Enum.IsDefined(totalBy))
                totalBy = TagReportTotalBy.Day;
            if (totalBy == TagReportTotalBy.None)
                totalBy = TagReportTotalBy.All;
            var fromDate = from.ToDate();
            var toDate = to.ToDate();
            // The report query is created for the specific-tags group; its timelines drive the tag
            // reports below and, in the table action, the timelines that are scanned.
            CommonReportQuery reportQuery = await _analyticsService.CreateReportQueryAsync(ReportGroupType.SpecificTags, null, null, CancellationToken.None, true);
            var tagReportResults = new List<Tuple<string, TagReportResult>>();
            // One tag report per combination, kept in stored order and paired with the combination
            // string it came from.
            foreach (var tc in sharedReport.TagCombinations)
            {
                // BillableFilterType is held as a number and cast to TagLabelFilterType to build
                // the billable label filter.
                TagReportResult tagReportResult = await _tagReports.GetAsync(new GetTagsQuery(fromDate, toDate, null, null, tc, totalBy, new TagLabelFilter(TagLabels.Billable, (TagLabelFilterType) sharedReport.BillableFilterType), reportQuery), CancellationToken.None);
                tagReportResults.Add(Tuple.Create(tc, tagReportResult));
            }
            return new ObjectResult(SharedReportViewModel.Create(sharedReport.Name, tagReportResults.ToArray()));
        }

        [HttpGet]
        [Route("getSharedReportTable")]
        public async Task<IActionResult> GetSharedReportTable(string from, string to, string groupBy, string hash, int maxResultCount)
        {
            var sharedReport = await _sharedReportsDatabase.GetSharedReportByHashAsync(hash, CancellationToken.None);
            if (sharedReport == null)
            {
                return new StatusCodeResult(403);
            }

            var settings = await _settingsService.GetAsync(CancellationToken.None);
            var fromDate = from.ToDate();
            var toDate = to.ToDate();
            CommonReportQuery reportQuery = await _analyticsService.CreateReportQueryAsync(ReportGroupType.SpecificTags, null, null, CancellationToken.None, true);
            // Only TagCombinations[0] feeds the table; it is placed as is inside the #"(?i:^...)"
            // pattern, so an empty combination list throws here.
            var queryMatcher = new QueryToActivityMatcher(_queryParser, string.Format("#\"(?i:^{0})\"", sharedReport.TagCombinations[0]));
            // A BillableFilterType of ShouldContainOnly limits the table to billable activities;
            // any other value includes all of them.
            bool onlyBillable = (TagLabelFilterType) sharedReport.BillableFilterType == TagLabelFilterType.ShouldContainOnly;
            // Unlike GetSharedReport, None here maps to TotalType.None, and an undefined number is
            // not rejected but reaches the switch default, Day.
            TotalType totalTypeFromGroupBy = GetTimeSheetTotalByFromGroupByParam(groupBy);
            // Columns run from the start of fromDate to the start of toDate, with weeks beginning
            // on the server's FirstDayOfWeek.
            TotalsColumnGenerator totalsColumnGenerator = new TotalsColumnGenerator(settings.FirstDayOfWeek, totalTypeFromGroupBy, fromDate.StartDateTime(), toDate.StartDateTime(), null);

            var columnOptions = ColumnOptions.Columns.Where(c=>c.ColumnType == ColumnType.TagNames);
            var treeBuilder = new TimeSheetTreeBuilder(columnOptions, true, totalsColumnGenerator);
            
            await AddActivitesToTimesheetTreeBuilderAsync(reportQuery, fromDate, toDate, onlyBillable, queryMatcher, treeBuilder, settings.ShiftDayStart, CancellationToken.None);
            var rounding = new TimeSheetRounding(false, 0, RoundingOption.RoundTime, false);
            // UpdateRoundedTotals runs before the tree is read; the grouping below uses
            // RoundedPartialTotals from its nodes.
            treeBuilder.UpdateRoundedTotals(rounding);
            var treeList = treeBuilder.GetTreeList();
            // With no nodes the response body is null instead of an empty group list.
            if (treeList == null || !treeList.Any()) {
                return new ObjectResult(null);
            }
            var sharedReportTableGroupViewModels = GetSharedReportTableGroups(totalsColumnGenerator, treeList, maxResultCount, settings.ShiftDayStart);
            return new ObjectResult(new SharedReportTableViewModel()
            {
                Groups = sharedReportTableGroupViewModels
            });
        }

        /// <summary>
        /// For each timeline in the report query, loads the owner's user record, the timeline and
        /// its environment. It then reads activities from the start of fromDate to the end of
        /// toDate and adds to the tree only those the matcher accepts. Single throws unless the
        /// owner lookup returns exactly one user.
        /// </summary>
        private async Task AddActivitesToTimesheetTreeBuilderAsync(CommonReportQuery reportQuery, Date fromDate, Date toDate, bool onlyBillable, QueryToActivityMatcher queryMatcher, TimeSheetTreeBuilder timeSheetTreeBuilder, int shiftDayStart, CancellationToken cancellationToken)
        {
            foreach (var commonTimeline in reportQuery.Timelines)
            {
                ServerUser[] users = await _userDatabase.GetUsersAsync(cancellationToken, commonTimeline.Owner.UserId);
                ServerUser user = users.Single();
                Timeline timeline = await _timelineService.GetTimelineAsync(commonTimeline.TimelineKey, cancellationToken);
                TimelineEnvironment timelineEnvironment = await _timelineEnvironmentDatabase.GetAsync(timeline.EnvironmentId, cancellationToken);
                
                await _timeSheetActivityReader.EnumerateActivitiesAsync(user, timeline, timelineEnvironment, fromDate.StartDateTime(), toDate.EndDateTime(), onlyBillable, shiftDayStart, activity =>
                {
                    if (!queryMatcher.IsSatisfiedBy(activity, true))
                        return;
                    timeSheetTreeBuilder.AddActivitiy(activity);
                }, CancellationToken.None);
            }
        }

        /// <summary>
        /// Turns the tree into one group per totals column, walking the columns in order with index
        /// as the column position. A column's items are the non-total nodes with a positive rounded
        /// total in it, with hours converted from seconds. Comments run from the column start to
        /// the next column start, each shifted by shiftDayStart hours; the last column has no upper
        /// bound, and a MinValue start means no lower bound. Items are sorted by hours, largest
        /// first.
        /// </summary>
        private SharedReportTableGroupViewModel[] GetSharedReportTableGroups(TotalsColumnGenerator totalsColumnGenerator, List<TagNode> nodes, int maxResultCount, int shiftDayStart)
        {
            int itemCount = 0;
            int index = 0;
            List<SharedReportTableGroupViewModel> reportTableGroupViewModelList = new List<SharedReportTableGroupViewModel>();
            foreach (DateTime dateTime in totalsColumnGenerator.Columns)
            {
                var sharedReportTableGroupItemViewModels = nodes.Where(n => !n.IsTotalsNode && n.RoundedPartialTotals[index] > 0).Select(n => new SharedReportTableGroupItemViewModel(TagNode.GetDisplayName(n, null), n.GetCommentsInRange(dateTime == DateTime.MinValue ? DateTimeOffset.MinValue : dateTime.AddHours(shiftDayStart), totalsColumnGenerator.ColumnsCount <= index + 1 ? new DateTimeOffset?() : new DateTimeOffset?(totalsColumnGenerator.Columns[index + 1].AddHours(shiftDayStart))), TimeSpan.FromSeconds(n.RoundedPartialTotals[index]).TotalHours)).OrderByDescending(x => x.TotalHours).ToArray();

                // A column without items adds no group, but index still advances to stay aligned
                // with the column.
                if (sharedReportTableGroupItemViewModels.Count() == 0)
                {
                    index = index + 1;
                }
                else
                {
                    // The group total is summed before any trimming, so a cut group still counts
                    // the hours of the items dropped from it.
                    double totalHours = sharedReportTableGroupItemViewModels.Sum(t => t.TotalHours);
                    // Worked example with maxResultCount 5: a column with 3 items is added whole
                    // with true, and itemCount becomes 3. A next column with 4 items gives 3 + 4
                    // >= 5, so 2 are kept, the group is added with false and the loop stops.
                    // Reaching the cap exactly also stops with false.
                    if (itemCount + sharedReportTableGroupItemViewModels.Length >= maxResultCount)
                    {
                        sharedReportTableGroupItemViewModels = sharedReportTableGroupItemViewModels.Take(maxResultCount - itemCount).ToArray();
                        reportTableGroupViewModelList.Add(new SharedReportTableGroupViewModel(dateTime, sharedReportTableGroupItemViewModels, totalHours, false));
                        break;
                    }
                    itemCount += sharedReportTableGroupItemViewModels.Length;
                    reportTableGroupViewModelList.Add(new SharedReportTableGroupViewModel(dateTime, sharedReportTableGroupItemViewModels, totalHours, true));
                    index = index + 1;
                }
            }
            return reportTableGroupViewModelList.ToArray();
        }

        /// <summary>
        /// Maps groupBy to the time sheet total type. Text that does not parse, All, and any other
        /// unlisted or undefined value become Day, and None stays None.
        /// </summary>
        private TotalType GetTimeSheetTotalByFromGroupByParam(string groupBy)
        {
            TagReportTotalBy result;
            if (!Enum.TryParse<TagReportTotalBy>(groupBy, out result))
                result = TagReportTotalBy.Day;
            switch (result)
            {
                case TagReportTotalBy.None:
                    return TotalType.None;
                case TagReportTotalBy.Day:
                    return TotalType.Day;
                case TagReportTotalBy.Week:
                    return TotalType.Week;
                case TagReportTotalBy.Month:
                    return TotalType.Month;
                case TagReportTotalBy.Year:
                    return TotalType.Year;
                default:
                    return TotalType.Day;
            }
        }
    }
}
