/*
 * Builds tag time reports as tables: rows are tag lists, columns are a single total, hours of the
 * day, calendar periods, teams, users or devices, and each cell holds summed seconds. GetAsync
 * picks one grouping from the query's TotalBy and hands off to a builder. Every builder first
 * calls QueryTimesAsync, which loads time rows for the query's timelines, attaches each row's tag
 * list and drops rows the label filter rejects. The builder then sums by tag list and column key
 * and fills a jagged array aligned with Columns. GetAsync must run first, because it replaces the
 * date helper that the calendar grouping reads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Profiling;
using Shared.Storage.Reporting.ActivityReport;
using Shared.Storage.Reporting.CommonQueries;
using Oblatix.ManicTime.Shared.Tags;

namespace Shared.Storage.Reporting.ReportQueries.Tags
{
	public class TagReports
	{

		private readonly CommonReportingQueries _commonReportingQueries;
		/// <summary>
		/// Not readonly: GetAsync replaces it on each call with one built from the query's first
		/// day of week, and only GetTagsGroupedByTimeAsync reads it.
		/// </summary>
		private ReportingDateHelper _reportingDateHelper;
		private readonly IActivityReportDatabase _activityReportDatabase;

		public TagReports(CommonReportingQueries commonReportingQueries, IActivityReportDatabase activityReportDatabase)
		{
			_commonReportingQueries = commonReportingQueries;
			_activityReportDatabase = activityReportDatabase;
		}

		/// <exception cref="ArgumentOutOfRangeException">TotalBy was out of range</exception>
		public async Task<TagReportResult> GetAsync(GetTagsQuery query, CancellationToken cancellationToken)
		{
			// The profiler label includes the grouping, so each report kind is timed separately.
			using (Profiler.Task($"TagReports.Get.{query.TotalBy}"))
			{
				_reportingDateHelper = new ReportingDateHelper(query.ReportQuery.FirstDayOfWeek);
				switch (query.TotalBy)
				{
					case TagReportTotalBy.All:
						return await GetTagsGroupedByAllAsync(query, cancellationToken).ConfigureAwait(false);

					case TagReportTotalBy.HourOfDay:
						return await GetTagsGroupedByHourOfDayAsync(query, cancellationToken).ConfigureAwait(false);

					case TagReportTotalBy.Day:
						return await GetTagsGroupedByTimeAsync(query, GroupByTime.Day, cancellationToken).ConfigureAwait(false);

					case TagReportTotalBy.Week:
						return await GetTagsGroupedByTimeAsync(query, GroupByTime.Week, cancellationToken).ConfigureAwait(false);

					case TagReportTotalBy.Month:
						return await GetTagsGroupedByTimeAsync(query, GroupByTime.Month, cancellationToken).ConfigureAwait(false);

					case TagReportTotalBy.Year:
						return await GetTagsGroupedByTimeAsync(query, GroupByTime.Year, cancellationToken).ConfigureAwait(false);

					case TagReportTotalBy.Team:
						return await GetTagsGroupedByTeamAsync(query, cancellationToken).ConfigureAwait(false);

					case TagReportTotalBy.User:
						return await GetTagsGroupedByUserAsync(query, cancellationToken).ConfigureAwait(false);

					case TagReportTotalBy.Timeline:
						return await GetTagsGroupedBySourceAsync(query, cancellationToken).ConfigureAwait(false);

					default:
						// The exception carries the unrecognised TotalBy value.
						throw new ArgumentOutOfRangeException(nameof(GetTagsQuery.TotalBy), query.TotalBy, "Unknown totalBy value.");
				}
			}
		}

		/// <summary>
		/// Pairs a time row with the tag list resolved from its CommonId. Builders group on
		/// TagList, and every row with the same CommonId gets the same instance from one
		/// dictionary, so that grouping yields one report row per tag list.
		/// </summary>
		private class QueryTimeRowWithTagList
		{
			public QueryTimeRow Row { get; }
			public ActivityReportCommonGroupList TagList { get; }

			public QueryTimeRowWithTagList(QueryTimeRow row, ActivityReportCommonGroupList tagList)
			{
				Row = row;
				TagList = tagList;
			}
		}

		/// <summary>
		/// Returns rows for the query's timelines, date range, hours and weekdays, each paired with
		/// its tag list. returnColumn names the extra value filled in per row (hour, date or
		/// publish key); the total report passes null because it needs only seconds.
		/// </summary>
		private async Task<QueryTimeRowWithTagList[]> QueryTimesAsync(GetTagsQuery query,
			QueryTimeColumn returnColumn, CancellationToken cancellationToken)
		{
			using (Profiler.Task("QueryTimes"))
			{
				var timelinePublishKeys = query.ReportQuery.GetTimelinePublishKeys();
				// With no timelines there is nothing to query, so the database is not called.
				if (timelinePublishKeys.Length == 0)
				{
					return new QueryTimeRowWithTagList[0];
				}

				Dictionary<int, ActivityReportCommonGroupList> groupLists;
				// Tag lists are stored as Tag; the start tags select among them by key prefix.
				if (!string.IsNullOrEmpty(query.StartTags))
				{
					// Keyed by CommonId; these ids are later passed to GetQueryTimesAsync as its
					// id list.
					var gls = await _activityReportDatabase
						.GetCommonGroupListsAsync(ReportGroupType.Tag, query.StartTags,
							cancellationToken).ConfigureAwait(false);
					groupLists = gls.ToDictionary(gl => gl.CommonId);
				}
				else
				{
					groupLists = null;
				}

				// Start tags that match no tag list give an empty report, rather than passing null
				// ids as the no-start-tags path does.
				if (groupLists != null && groupLists.Count == 0)
				{
					return new QueryTimeRowWithTagList[0];
				}

				QueryTimeRow[] times =
					await
						_activityReportDatabase
							.GetQueryTimesAsync(timelinePublishKeys, groupLists?.Keys.ToArray(), query.FromDate,
								query.ToDate, query.HoursOfDay, query.DaysOfWeek, query.ReportQuery.ShiftDayStart,
								returnColumn, cancellationToken).ConfigureAwait(false);

				// Without start tags the tag lists are not known up front, so they are loaded
				// afterwards for the CommonIds that appear in the returned rows.
				if (groupLists == null)
				{
					groupLists = new Dictionary<int, ActivityReportCommonGroupList>();
					var missingGroupListIds = times
						.Select(r => r.CommonId)
						.Where(id => !groupLists.ContainsKey(id))
						.ToArray();
					if (missingGroupListIds.Any())
					{
						var gls = await _activityReportDatabase
							.GetCommonGroupListsAsync(missingGroupListIds, cancellationToken).ConfigureAwait(false);
						gls.Each(gl => groupLists.Add(gl.CommonId, gl));
					}
				}

				var result = new List<QueryTimeRowWithTagList>();
				foreach (var time in times)
				{
					// A row is dropped if no tag list was loaded for its CommonId or if the label
					// filter rejects it.
					var tagList = groupLists.GetValueOrDefault(time.CommonId);
					if (tagList != null && FilterLabel(tagList.Key, query.TagLabelFilter))
					{
						result.Add(new QueryTimeRowWithTagList(time, tagList));
					}
				}
				return result.ToArray();
			}
		}

		/// <summary>
		/// Decides whether a tag-list key passes by counting how many filter labels occur,
		/// case-insensitively, among the key's labels. With filter labels {a, b}, key labels {a}
		/// give 1: ShouldNotContain keeps the key because 1 ≠ 2, and ShouldContainOnly drops it.
		/// Key labels {a, b, c} give 2, so ShouldNotContain drops the key and ShouldContainOnly
		/// keeps it.
		/// </summary>
		private bool FilterLabel(string key, TagLabelFilter tagLabelFilter)
		{
			if (tagLabelFilter == null || tagLabelFilter.FilterType == TagLabelFilterType.NoFilter)
			{
				return true;
			}

			// An active filter with no labels throws, which fails the whole query rather than one
			// row.
			if (tagLabelFilter.Labels == null || tagLabelFilter.Labels.Length == 0)
			{
				throw new ArgumentException("At least one tag label is required.");
			}

			var labels = key.GetAllSingleTagsInSingleCasingFromTagCombination().GetLabels().ToArray();
			var intersection = tagLabelFilter.Labels.Intersect(labels, StringComparer.OrdinalIgnoreCase);

			if (tagLabelFilter.FilterType == TagLabelFilterType.ShouldNotContain)
			{
				return intersection.Count() != tagLabelFilter.Labels.Length;
			}
			else if (tagLabelFilter.FilterType == TagLabelFilterType.ShouldContainOnly)
			{
				return intersection.Count() == tagLabelFilter.Labels.Length;
			}

			// A filter type other than the two handled above excludes every row.
			return false;
		}

		/// <summary>
		/// Produces one column, "Total"; each row's single cell is the sum of that tag list's
		/// seconds over all matched rows.
		/// </summary>
		private async Task<TagReportResult> GetTagsGroupedByAllAsync(GetTagsQuery query, CancellationToken cancellationToken)
		{
			var times = (await QueryTimesAsync(query, null, cancellationToken).ConfigureAwait(false))
				.GroupBy(r => r.TagList, r => r.Row.TotalSeconds)
				.Select(g => new { TagList = g.Key, TotalSeconds = g.Sum() })
				.ToArray();
			var result = new TagReportResult
			{
				Columns = new object[] { "Total" },
				Rows = times.Select(t => t.TagList).ToArray(),
				TotalSeconds = new long[times.Length][]
			};
			for (var i = 0; i < times.Length; i++)
			{
				result.TotalSeconds[i] = new[] { times[i].TotalSeconds };
			}
			return result;
		}

		private async Task<TagReportResult> GetTagsGroupedByHourOfDayAsync(GetTagsQuery query, CancellationToken cancellationToken)
		{
			var times = await QueryTimesAsync(query, new QueryTimeColumn.HourOfDay(query.ReportQuery.ShiftDayStart), cancellationToken)
				.ConfigureAwait(false);
			var timesByTagList = times
				.GroupBy(x => new { x.TagList, HourOfDay = x.Row.HourOfDay.Value }, x => x.Row.TotalSeconds)
				.Select(g => new { g.Key.TagList, g.Key.HourOfDay, TotalSeconds = g.Sum() })
				.GroupBy(t => t.TagList)
				.ToDictionary(g => g.Key, g => g.ToArray());

			// Columns are labelled by clock hour, starting at the day start. With ShiftDayStart 6,
			// index 0 is labelled 6 and index 18 is labelled 0. Cells match the row's HourOfDay
			// against the index, so an HourOfDay of 0 lands under label 6.
			var hoursOfDay = Enumerable.Range(0, 24).ToArray();
			var allTags = timesByTagList.Keys.ToArray();

			var result = new TagReportResult
			{
				Columns = hoursOfDay.Select(i => (object)((i + query.ReportQuery.ShiftDayStart) % 24)).ToArray(),
				Rows = allTags,
				TotalSeconds = new long[allTags.Length][]
			};
			for (var i = 0; i < allTags.Length; i++)
			{
				var index = i;
				// Grouping by tag list and hour leaves at most one entry per hour, so
				// SingleOrDefault finds one entry or none; an hour with none becomes 0.
				result.TotalSeconds[i] = hoursOfDay.Select(d => timesByTagList[allTags[index]].SingleOrDefault(t => t.HourOfDay == d)).Select(x => x?.TotalSeconds ?? 0).ToArray();
			}
			return result;
		}

		private async Task<TagReportResult> GetTagsGroupedByTimeAsync(GetTagsQuery query, GroupByTime groupByTime, CancellationToken cancellationToken)
		{
			// Each row's period date depends on the chosen granularity, the first day of week and
			// the day shift; rows are summed per tag list and period.
			var times = (await QueryTimesAsync(query, new QueryTimeColumn.Date(groupByTime, query.ReportQuery.FirstDayOfWeek, query.ReportQuery.ShiftDayStart), cancellationToken)
				.ConfigureAwait(false))
				.GroupBy(x => new { x.TagList, Date = new Date(x.Row.Date.Value) }, x => x.Row.TotalSeconds)
				.Select(g => new { g.Key.TagList, g.Key.Date, TotalSeconds = g.Sum() })
				.GroupBy(t => t.TagList)
				.ToDictionary(g => g.Key, g => g.ToArray());
			// Columns come from the helper rather than the data, so every period in the range
			// appears even when it has no time. A row date that equals no start date adds to no
			// cell.
			var dates = _reportingDateHelper.GetStartDates(query.FromDate, query.ToDate, groupByTime).ToArray();
			var allTags = times.Keys.ToArray();
			var result = new TagReportResult
			{
				Columns = dates.Select(d => (object)d.StartDateTime()).ToArray(),
				Rows = allTags,
				TotalSeconds = new long[allTags.Length][]
			};
			for (var i = 0; i < allTags.Length; i++)
			{
				var index = i;
				// Each tag list has at most one summed entry per period; a period without one
				// becomes 0.
				result.TotalSeconds[i] = dates.Select(d => times[allTags[index]].SingleOrDefault(t => t.Date == d)).Select(x => x?.TotalSeconds ?? 0).ToArray();
			}
			return result;
		}

		private async Task<TagReportResult> GetTagsGroupedByTeamAsync(GetTagsQuery query, CancellationToken cancellationToken)
		{
			var times = (await QueryTimesAsync(query, new QueryTimeColumn.TimelinePublishKey(), cancellationToken).ConfigureAwait(false))
				.GroupBy(x => new { x.TagList, x.Row.TimelinePublishKey }, x => x.Row.TotalSeconds)
				.Select(g => new { g.Key.TagList, g.Key.TimelinePublishKey, TotalSeconds = g.Sum() })
				.GroupBy(t => t.TagList)
				.ToDictionary(g => g.Key, g => g.ToArray());
			// Uses the team map already on the report query if there is one; otherwise loads it
			// for the query's timelines.
			var timelinesByTeam = query.ReportQuery.TimelinesByTeam
									?? await _commonReportingQueries.GetTimelinesByTeamAsync(query.ReportQuery.Timelines, cancellationToken).ConfigureAwait(false);
			// Teams are ordered by total seconds over all tag lists on their timelines, largest
			// first. A timeline listed under two teams counts toward both.
			var teams = timelinesByTeam.Select(t => new
			{
				Team = t.Key,
				TeamTotalTime = times.Select(x => x.Value).SelectMany(tt => tt).Where(tt => t.Value.Any(tim => tt.TimelinePublishKey == tim.TimelinePublishKey)).Sum(tt => tt.TotalSeconds)
			}).OrderByDescending(x => x.TeamTotalTime).Select(x => x.Team).ToArray();

			var allTags = times.Keys.ToArray();
			var result = new TagReportResult
			{
				Columns = teams.Select(t => (object)t.Name).ToArray(),
				Rows = allTags,
				TotalSeconds = new long[allTags.Length][]
			};
			for (var i = 0; i < allTags.Length; i++)
			{
				var index = i;
				// Each cell holds that tag list's seconds from the team's timelines, or 0 when
				// there are none.
				result.TotalSeconds[i] = teams.Select(team => times[allTags[index]].Where(time => timelinesByTeam[team].Any(tim => time.TimelinePublishKey == tim.TimelinePublishKey)))
					.Select(x => x.Sum(time => (long?)time.TotalSeconds) ?? 0).ToArray();
			}
			return result;
		}

		private async Task<TagReportResult> GetTagsGroupedByUserAsync(GetTagsQuery query, CancellationToken cancellationToken)
		{
			using (Profiler.Task(nameof(GetTagsGroupedByUserAsync)))
			{
				var times = (await QueryTimesAsync(query, new QueryTimeColumn.TimelinePublishKey(), cancellationToken).ConfigureAwait(false))
					.GroupBy(x => new { x.TagList, x.Row.TimelinePublishKey }, x => x.Row.TotalSeconds)
					.Select(g => new { g.Key.TagList, g.Key.TimelinePublishKey, TotalSeconds = g.Sum() })
					.GroupBy(t => t.TagList)
					.ToDictionary(g => g.Key, g => g.ToArray());
				// Maps each owner's user id to the publish keys of all timelines they own, so a
				// user column collects time from every one of their timelines.
				var timelinePublishKeysByOwnerdIds = query.ReportQuery.Timelines.GroupBy(t => t.Owner.UserId, t => t.TimelinePublishKey)
															.ToDictionary(g => g.Key, g => g.ToHashSet());
				// Users are ordered by total seconds, largest first. A user with no entry in the
				// owner map gets a total of 0, and all of that user's cells are 0.
				var users = _commonReportingQueries.GetUsers(query.ReportQuery.Timelines)
					.Select(u => new { User = u, TimelinePublishKeys = timelinePublishKeysByOwnerdIds.GetValueOrDefault(u.UserId) })
					.Select(x => new { User = x.User,
						UserTotalTime = x.TimelinePublishKeys == null ? 0 : times.SelectMany(t => t.Value).Where(t => x.TimelinePublishKeys.Contains(t.TimelinePublishKey)).Sum(t => t.TotalSeconds)
					})
					.OrderByDescending(x => x.UserTotalTime)
					.Select(x => x.User)
					.ToArray();

				var allTags = times.Keys.ToArray();
				var result = new TagReportResult
				{
					Columns = users.Select(t => (object)t.DisplayName).ToArray(),
					Rows = allTags,
					TotalSeconds = new long[allTags.Length][]
				};
				for (var i = 0; i < allTags.Length; i++)
				{
					var index = i;
					// Recomputes each user's key set per row, and sums this tag list's seconds
					// whose publish key belongs to that user.
					result.TotalSeconds[i] = users.Select(u => new { u, TimelinePublishKeys = timelinePublishKeysByOwnerdIds.GetValueOrDefault(u.UserId) })
						.Select(x => x.TimelinePublishKeys == null ? 0 : times[allTags[index]].Where(time => x.TimelinePublishKeys.Contains(time.TimelinePublishKey)).Sum(t => t.TotalSeconds))
						.ToArray();
				}
				return result;
			}
		}

		private async Task<TagReportResult> GetTagsGroupedBySourceAsync(GetTagsQuery query, CancellationToken cancellationToken)
		{
			var times = (await QueryTimesAsync(query, new QueryTimeColumn.TimelinePublishKey(), cancellationToken).ConfigureAwait(false))
				.GroupBy(x => new { x.TagList, x.Row.TimelinePublishKey }, x => x.Row.TotalSeconds)
				.Select(g => new { g.Key.TagList, g.Key.TimelinePublishKey, TotalSeconds = g.Sum() })
				.GroupBy(t => t.TagList)
				.ToDictionary(g => g.Key, g => g.ToArray());
			var allTags = times.Keys.ToArray();
			var devices = (await _commonReportingQueries.GetDevicesAsync(query.ReportQuery.Timelines, cancellationToken).ConfigureAwait(false));
			// Holds per-timeline totals across all tag lists; they are used only to order the
			// device columns.
			var totalSecondsByPublishKeys = times.Values.SelectMany(x => x).GroupBy(x => x.TimelinePublishKey).ToDictionary(g => g.Key, g => g.Sum(x => x.TotalSeconds));
			// Each device and timeline pair becomes a source keyed by device name and owner id.
			// The same device used by two owners gives two columns, while one owner's timelines on
			// one device merge into one column. Sources are ordered by total seconds, largest
			// first.
			var deviceNamesAndSources = devices.SelectMany(s => s.Timelines, (s, t) => new
			{
				SourceId = TimelineDevice.CreateId(s.DeviceName, t.Owner.UserId),
				DeviceName = TimelineDevice.CreateName(s.DeviceName, t.Owner.DisplayName),
				t.TimelinePublishKey,
				SourceTotalTime = totalSecondsByPublishKeys.GetValueOrDefault(t.TimelinePublishKey)
			}).GroupBy(s => new
			{
				s.SourceId,
				s.DeviceName
			}, s => s)
				.Select(g => new { g.Key.DeviceName, TimelinePublishKeys = g.Select(t => t.TimelinePublishKey).ToHashSet(), TotalTime = g.Sum(t => t.SourceTotalTime) })
							.OrderByDescending(x => x.TotalTime).ToArray();
			var result = new TagReportResult
			{
				Columns = deviceNamesAndSources.Select(t => (object)t.DeviceName).ToArray(),
				Rows = allTags,
				TotalSeconds = new long[allTags.Length][]
			};
			for (var i = 0; i < allTags.Length; i++)
			{
				var index = i;
				// Rows come from the data, not the devices, so a tag list whose time lies only on
				// timelines absent from every device still gets a row, filled with zeros.
				result.TotalSeconds[i] = deviceNamesAndSources.Select(c => times[allTags[index]].Where(time => c.TimelinePublishKeys.Contains(time.TimelinePublishKey)))
					.Select(x => x.Sum(time => (long?)time.TotalSeconds) ?? 0).ToArray();
			}
			return result;
		}
	}
}
