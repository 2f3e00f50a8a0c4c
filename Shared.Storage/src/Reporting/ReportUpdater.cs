/*
 * Keeps one TimelineReportUpdater per timeline publish key and drives them one pass at a time
 * through PerformUpdateAsync. Each pass first adds updaters for cached timelines the report
 * generator accepts. It then updates valid updaters that have changes, in priority order. Only if
 * nothing was updated does it repair the highest-priority invalid updater. A
 * TimelineReportException records the key in an error table that spaces out retries, and setting
 * or clearing an error publishes a ReportUpdaterStatusChanged. Cache-update notifications are
 * forwarded to every updater.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.DeviceInformation;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Profiling;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.Caching;
using Shared.Storage.Timelines.ChangeLogs.Schema;

namespace Shared.Storage.Reporting
{
	public class ReportUpdater : IDisposable
	{
		private readonly ConcurrentDictionary<string, TimelineReportUpdater> _timelineReportUpdaterByTimelinePublishKey
			= new ConcurrentDictionary<string, TimelineReportUpdater>();
		/// <summary>
		/// Per publish key: a stopwatch started at the latest failure and the count of failures
		/// since the error was last cleared; IsTimeForRetry reads both.
		/// </summary>
		private readonly Dictionary<string, Tuple<Stopwatch, int>> _errorByByTimelinePublishKey
			= new Dictionary<string, Tuple<Stopwatch, int>>();
		private readonly ITimelineService _timelineService;
		private readonly ITimelineCache _timelineCache;
		private readonly IReportGenerator _reportGenerator;
		private readonly IDeviceInfoReader _deviceInfoReader;
		private readonly IDisposable _timelineCacheUpdatedSubscription;
		private readonly Subject<ReportUpdaterStatusChanged> _statusChangedSubject = new Subject<ReportUpdaterStatusChanged>();
		/// <summary>
		/// Filled from the first DeviceInfo that GetPriorityPoints sees and not refreshed
		/// afterwards.
		/// </summary>
		private string _environmentId;

		public ReportUpdater(ITimelineService timelineService, ITimelineCache timelineCache, IObservable<TimelineCacheUpdated> timelineCacheUpdatedObservable,
			IReportGenerator reportGenerator, IDeviceInfoReader deviceInfoReader)
		{
			_timelineService = timelineService;
			_timelineCache = timelineCache;
			_reportGenerator = reportGenerator;
			_deviceInfoReader = deviceInfoReader;
			// Kept so Dispose can stop cache notifications before the updaters are disposed.
			_timelineCacheUpdatedSubscription = timelineCacheUpdatedObservable.Subscribe(OnTimelineCacheUpdated);
		}

		public IObservable<ReportUpdaterStatusChanged> Observe()
		{
			// Status events are delivered on the task pool, so observers do not run on the thread
			// that set or cleared the error.
			return _statusChangedSubject.ObserveOn(Schedulers.TaskPool);
		}

		/// <summary>
		/// Returns true when another pass should follow right away: a non-real-time updater
		/// produced an update, or a repair failed and its updater was dropped. Returns false
		/// otherwise, including after a caught TimelineReportException.
		/// </summary>
		public async Task<bool> PerformUpdateAsync(CancellationToken cancellationToken)
		{
			using (Profiler.Task("PerformUpdate"))
			{
				await _reportGenerator.BeforeUpdateReportsAsync(cancellationToken).ConfigureAwait(false);

				await TryCreateNewUpdatersAsync(_reportGenerator, cancellationToken).ConfigureAwait(false);

				// if there were any updaters in error yet aren't in our timeline and should be removed, clear the error
				_errorByByTimelinePublishKey.Keys.ToArray().Where(pk => !_timelineReportUpdaterByTimelinePublishKey.ContainsKey(pk)).Each(ClearReportError);

				// Keys in error are skipped until their backoff elapses; for example, with two
				// failures, 4 s elapsed is skipped and 12 s is included.
				var reportUpdatersNotInError = _timelineReportUpdaterByTimelinePublishKey.Values
					.Select(u => new { ReportUpdater = u, Error = _errorByByTimelinePublishKey.GetValueOrDefault(u.TimelinePublishKey) })
					.Where(x => x.Error == null || IsTimeForRetry(x.Error.Item1.Elapsed, x.Error.Item2))
					.Select(x => x.ReportUpdater)
					.ToArray();

				var reportUpdated = false;
				var deviceInfo = await _deviceInfoReader.GetDeviceInfoAsync(cancellationToken).ConfigureAwait(false);

				try
				{
					// refreshing states causes us to not check every timeline every time for whether there are any changes
					reportUpdatersNotInError.Each(u => u.OnTimelineCacheUpdated(null));

					// Highest GetPriorityPoints first, so the most important changed timelines are
					// updated before the first early return can happen.
					var reportUpdatersWithChanges = reportUpdatersNotInError
						.Where(u => u.IsValid && u.HasChanges)
						.OrderByDescending(ru => GetPriorityPoints(ru, deviceInfo))
						.ToArray();

					// try to update
					foreach (var timelineReportUpdater in reportUpdatersWithChanges)
					{
						var isRealTime = timelineReportUpdater.IsRealTime;
						var updated = await timelineReportUpdater.UpdateAsync(isRealTime, 5000, cancellationToken).ConfigureAwait(false);

						// Any UpdateAsync call that returns without throwing clears an earlier
						// error, even when it reports no update.
						if (_errorByByTimelinePublishKey.ContainsKey(timelineReportUpdater.TimelinePublishKey))
						{
							ClearReportError(timelineReportUpdater.TimelinePublishKey);
						}

						if (updated)
						{
							reportUpdated = true;

							// Real-time updaters let the loop go on, but the first non-real-time
							// update ends the pass, so one pass performs at most one of them.
							if (!isRealTime)
							{
								return true; // more updates pending
							}
						}
					}

					// if not, try to repair
					if (!reportUpdated)
					{
						// The repair candidate comes from the same backoff-filtered list, ranked
						// by the same priority.
						var reportUpdaterToRepair = reportUpdatersNotInError
							.OrderByDescending(ru => GetPriorityPoints(ru, deviceInfo))
							.FirstOrDefault(u => !u.IsValid);

						if (reportUpdaterToRepair != null)
						{
							var repaired = await reportUpdaterToRepair.RepairAsync(cancellationToken).ConfigureAwait(false);
							// A failed repair drops the updater; TryCreateNewUpdatersAsync on a
							// later pass builds a new one if the timeline is still cached and
							// valid.
							if (!repaired)
							{
								RemoveTimelineReportUpdater(reportUpdaterToRepair.TimelinePublishKey);
								return true; // more updates pending
							}

							// The error is kept while the repaired updater still has pending
							// changes.
							if (!reportUpdaterToRepair.HasChanges)
							{
								ClearReportError(reportUpdaterToRepair.TimelinePublishKey);
							}
						}
					}
				}
				catch (TimelineReportException ex)
				{
					ApplicationLog.WriteError(ex);

					// The exception carries its updater, so the failure count lands on the right
					// key and restarts that key's backoff.
					SetReportError(ex.ReportUpdater.TimelinePublishKey, ex);
				}

				return false; // no more updates
			}
		}

		/// <summary>
		/// Removal always disposes the updater it took out, so a removed updater cannot keep
		/// reacting to cache updates.
		/// </summary>
		private void RemoveTimelineReportUpdater(string timelinePublishKey)
		{
			TimelineReportUpdater reportUpdater;
			if (_timelineReportUpdaterByTimelinePublishKey.TryRemove(timelinePublishKey, out reportUpdater))
			{
				reportUpdater.Dispose();
			}
		}

		/// <summary>
		/// Scores an updater: Tag timelines 8 in this environment and 6 elsewhere, ComputerUsage 4,
		/// Application 2, anything else 0, plus 1 when real-time. A real-time ComputerUsage
		/// timeline scores 5, so it beats a non-real-time one (4) but not a Tag timeline from
		/// another environment (6).
		/// </summary>
		int GetPriorityPoints(TimelineReportUpdater updater, DeviceInfo deviceInfo)
		{
			if (_environmentId == null)
			{
				_environmentId = deviceInfo.EnvironmentId;
			}

			var points = 0;
			if (updater.Timeline?.Schema.Type.Name == ChangeLogSchemas.Tag.Type.Name)
			{
				points = updater.Timeline?.EnvironmentId == _environmentId ? 8 : 6;
			}
			else if (updater.Timeline?.Schema.Type.Name == ChangeLogSchemas.ComputerUsage.Type.Name)
			{
				points = 4;
			}
			else if (updater.Timeline?.Schema.Type.Name == ChangeLogSchemas.Application.Type.Name)
			{
				points = 2;
			}

			if (updater.IsRealTime)
			{
				points++;
			}

			return points;
		}

		private void SetReportError(string timelinePublishKey, Exception ex)
		{
			Tuple<Stopwatch, int> value;
			// The count grows by one per failure while the stopwatch restarts, so backoff is
			// measured from the latest failure.
			var currentCount = _errorByByTimelinePublishKey.TryGetValue(timelinePublishKey, out value) ? value.Item2 + 1 : 1;
			_errorByByTimelinePublishKey[timelinePublishKey] = Tuple.Create(Stopwatch.StartNew(), currentCount);
			_statusChangedSubject.OnNext(new ReportUpdaterStatusChanged(timelinePublishKey, ex));
		}

		private void ClearReportError(string timelinePublishKey)
		{
			_errorByByTimelinePublishKey.Remove(timelinePublishKey);
			// A null exception in the event means the key is no longer in error.
			_statusChangedSubject.OnNext(new ReportUpdaterStatusChanged(timelinePublishKey, null));
		}

		public async Task DeleteAllReportsAsync(CancellationToken cancellationToken)
		{
			await _reportGenerator.BeforeDeleteAllReportsAsync(cancellationToken);

			// Keys are copied first because DeleteReportAsync removes entries during the loop.
			foreach (var timelinePublishKey in _timelineReportUpdaterByTimelinePublishKey.Keys.ToArray())
			{
				await DeleteReportAsync(timelinePublishKey, cancellationToken).ConfigureAwait(false);
			}
		}

		public async Task DeleteReportAsync(string timelinePublishKey, CancellationToken cancellationToken)
		{
			// An unknown key is a no-op.
			var updater = _timelineReportUpdaterByTimelinePublishKey.GetValueOrDefault(timelinePublishKey);
			if (updater == null)
			{
				return;
			}

			await updater.DeleteReportAndSubscriptionAsync(cancellationToken).ConfigureAwait(false);

			// The updater is removed only after the delete completes; if the delete throws, it
			// stays registered.
			RemoveTimelineReportUpdater(timelinePublishKey);
		}

		private async Task TryCreateNewUpdatersAsync(IReportGenerator reportGenerator, CancellationToken cancellationToken)
		{
			using (Profiler.Task("TryCreateNewUpdatersAsync"))
			{
				try
				{
					// Only timelines without an updater that the generator accepts become
					// candidates.
					var newTimelines = _timelineCache.Timelines
						.Where(t => !_timelineReportUpdaterByTimelinePublishKey.ContainsKey(t.PublishKey))
						.Where(reportGenerator.IsTimelineValid)
						.ToArray();

					// optimize loading if lots of new timelines
					Dictionary<string, TimelineSubscription> timelineSubscriptionByPublishKey = null;
					Dictionary<string, Report> reportByPublishKey = null;
					// With more than 10 new timelines, subscriptions and reports are loaded in two
					// bulk calls; with 10 or fewer, each timeline costs two calls. Duplicate
					// publish keys make ToDictionary throw, which the catch below logs.
					if (newTimelines.Length > 10)
					{
						var subscriptions = await _timelineService.GetSubscriptionsAsync(ReportNames.GetPublicName(reportGenerator), cancellationToken).ConfigureAwait(false);
						timelineSubscriptionByPublishKey = subscriptions.ToDictionary(ts => ts.TimelinePublishKey);
						var reports = await reportGenerator.GetReportsAsync(cancellationToken).ConfigureAwait(false);
						reportByPublishKey = reports.ToDictionary(r => r.TimelinePublishKey);
					}

					foreach (var timeline in newTimelines)
					{
						var timelineSubscription = timelineSubscriptionByPublishKey != null
							? timelineSubscriptionByPublishKey.GetValueOrDefault(timeline.PublishKey)
							: await _timelineService.GetSubscriptionAsync(ReportNames.GetPublicName(reportGenerator), timeline.PublishKey, cancellationToken).ConfigureAwait(false);

						var report = reportByPublishKey != null
							? reportByPublishKey.GetValueOrDefault(timeline.PublishKey)
							: await reportGenerator.GetReportAsync(timeline.PublishKey, cancellationToken).ConfigureAwait(false);

						var timelineReportUpdater = new TimelineReportUpdater(_timelineService, _timelineCache, reportGenerator, timeline.TimelineKey, timeline.PublishKey, timelineSubscription, report, cancellationToken);
						// Any updater already stored under this key is disposed before being
						// replaced.
						_timelineReportUpdaterByTimelinePublishKey.GetValueOrDefault(timeline.PublishKey)?.Dispose();
						_timelineReportUpdaterByTimelinePublishKey[timeline.PublishKey] = timelineReportUpdater;

						// If the cache entry's timestamp differs from that of the snapshot
						// timeline, the timeline changed after the snapshot, so the new updater is
						// told about it.
						if (!Equals(_timelineCache.Get(timeline.TimelineKey)?.Timestamp, timeline.Timestamp))
						{
							timelineReportUpdater.OnTimelineCacheUpdated(timeline.TimelineKey);
						}
					}
				}
				catch (Exception ex)
				{
					// Errors are logged and swallowed; updaters added before the failure stay in
					// place and the pass continues.
					ApplicationLog.WriteError(ex);
				}
			}
		}

		/// <summary>
		/// Backoff by failure count: 1 retries at once, 2 after 10 s, 3 after 1 min, 4 or more
		/// after 10 min.
		/// </summary>
		bool IsTimeForRetry(TimeSpan time, int errorCount)
		{
			TimeSpan neededTimeSpan;
			if (errorCount == 1)
			{
				neededTimeSpan = TimeSpan.Zero;
			}
			else if (errorCount == 2)
			{
				neededTimeSpan = TimeSpan.FromSeconds(10);
			}
			else if (errorCount == 3)
			{
				neededTimeSpan = TimeSpan.FromMinutes(1);
			}
			else
			{
				neededTimeSpan = TimeSpan.FromMinutes(10);
			}

			return time >= neededTimeSpan;
		}

		private void OnTimelineCacheUpdated(TimelineCacheUpdated value)
		{
			// Forwarded to every updater with the changed key; each updater handles the key
			// itself.
			_timelineReportUpdaterByTimelinePublishKey.Values.Each(u => u.OnTimelineCacheUpdated(value.TimelineKey));
		}

		/// <summary>
		/// Unsubscribing first keeps cache notifications from reaching updaters that are being
		/// disposed; the subject is completed last.
		/// </summary>
		public void Dispose()
		{
			_timelineCacheUpdatedSubscription.Dispose();

			_timelineReportUpdaterByTimelinePublishKey.Values.Each(u => u.Dispose());

			_statusChangedSubject.Dispose();

		}
	}

	/// <summary>
	/// Published when a key enters or leaves the error state; Exception is null when it leaves.
	/// </summary>
	public class ReportUpdaterStatusChanged
	{
		public string TimelinePublishKey { get; }

		public Exception Exception { get; }

		public ReportUpdaterStatusChanged(string timelinePublishKey, Exception exception)
		{
			TimelinePublishKey = timelinePublishKey;
			Exception = exception;
		}
	}

	/// <summary>
	/// Holds the failing updater so PerformUpdateAsync can key the error by its publish key.
	/// </summary>
	public class TimelineReportException : Exception
	{
		public TimelineReportUpdater ReportUpdater { get; set; }

		public TimelineReportException(TimelineReportUpdater reportUpdater, string message, Exception innerException) : base(message, innerException)
		{
			ReportUpdater = reportUpdater;
		}
	}
}
