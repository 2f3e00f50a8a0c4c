/*
 * Runs one background update loop per enabled report generator, plus a garbage collection loop,
 * and publishes status changes from them. StartUpdating may register the activity report generator
 * based on app settings, then starts the loops. StopUpdatingAsync cancels the shared token source
 * and polls until every loop finishes. Each generator loop creates a ReportUpdater, registers it
 * and an AsyncLock under the report name, and runs each update while holding that lock. The delete
 * methods take the same lock, so a deletion never overlaps an update, and they do nothing for a
 * name with no running loop.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AsyncHelpers;
using Oblatix.ManicTime.Shared.DeviceInformation;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Profiling;
using Shared.Storage.Reporting.ActivityReport;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.Caching;

namespace Shared.Storage.Reporting
{
	public partial class ReportUpdateController
	{
		/// <summary>
		/// Shared by every loop StartUpdating starts; StopUpdatingAsync cancels it.
		/// </summary>
		private readonly CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();

		/// <summary>
		/// Both maps are keyed by ReportNames.Get of the generator. A loop adds its entries after
		/// its startup delay and removes them when it ends.
		/// </summary>
		private readonly ConcurrentDictionary<string, AsyncLock> _lockByReportName = 
			new ConcurrentDictionary<string, AsyncLock>();

		private readonly ConcurrentDictionary<string, ReportUpdater> _updaterByReportName = 
			new ConcurrentDictionary<string, ReportUpdater>();

		/// <summary>
		/// Guarded by locking on itself in Observe and PublishStatusChanged, so OnNext calls from
		/// different loops are serialized.
		/// </summary>
		private readonly System.Reactive.Subjects.Subject<ReportStatusChanged> _statusChangedSubject 
			= new System.Reactive.Subjects.Subject<ReportStatusChanged>();

		public ReportUpdateController(ITimelineService timelineService,
			ITimelineCache timelineCache,
			IObservable<TimelineCacheUpdated> timelineCacheUpdatedObservable,
			ReportGeneratorRegistry reportGeneratorRegistry,
			ReportGarbageCollector reportGarbageCollector,
			IGlobalAppSettingsSnapshot appSettingsSnapshot,
			IDeviceInfoReader deviceInfoReader)
		{
			_timelineService = timelineService;
			_timelineCache = timelineCache;
			_timelineCacheUpdatedObservable = timelineCacheUpdatedObservable;
			_reportGeneratorRegistry = reportGeneratorRegistry;
			_reportGarbageCollector = reportGarbageCollector;
			_appSettingsSnapshot = appSettingsSnapshot;
			_deviceInfoReader = deviceInfoReader;
		}

		/// <summary>
		/// Publishes reporting status changed events.
		/// </summary>
		public IObservable<ReportStatusChanged> Observe()
		{
			lock (_statusChangedSubject)
			{
				return _statusChangedSubject.ObserveOn(Schedulers.TaskPool);
			}
		}

		/// <summary>
		/// Starts report updaters asynchronously.
		/// </summary>
		public void StartUpdating()
		{
			// Only an explicit true registers the generator; a missing or false setting leaves the
			// registry unchanged. Registering before the enabled generators are listed includes it
			// in the loops started below.
			if (_appSettingsSnapshot.Get<bool?>("activityReport.enabled") == true)
				_reportGeneratorRegistry.Register<ActivityReportGenerator>();
			
			// ToArray starts every generator loop now rather than lazily.
			_generatorTasks =
				_reportGeneratorRegistry.GetEnabledReportGenerators()
					.Select(rg => StartGeneratingAsync(rg, _cancellationTokenSource.Token))
					.ToArray();

			_garbageCollectorTask = StartGarbageCollectorAsync(_cancellationTokenSource.Token);
		}

		/// <summary>
		/// Stops report updaters asynchronously.
		/// </summary>
		public async Task StopUpdatingAsync(CancellationToken cancellationToken)
		{
			if (_generatorTasks != null)
			{
				ApplicationLog.WriteInfo("Stopping reports...");

				_cancellationTokenSource.Cancel();

				// The garbage collector task is included, so stopping waits for it too. The token
				// only bounds this wait: once it is cancelled, Task.Delay throws and the method
				// returns while loops may still be running.
				while (_generatorTasks.Append(_garbageCollectorTask).Any(t => !t.IsCompleted))
				{
					await Task.Delay(TimeSpan.FromMilliseconds(100), cancellationToken).ConfigureAwait(false);
				}
				ApplicationLog.WriteInfo("All reports stopped.");
			}
		}

		/// <summary>
		/// Deletes report from local storage.
		/// </summary>
		public async Task DeleteReportAsync(string reportName, string timelinePublishKey, CancellationToken cancellationToken)
		{
			// With no lock under this name, the loop has not passed its startup delay or has
			// already ended, and the call returns without deleting.
			if (_lockByReportName.TryGetValue(reportName, out var asyncLock))
			{
				using (await asyncLock.LockAsync(cancellationToken).ConfigureAwait(false))
				{
					// The updater is looked up again inside the lock because the loop removes both
					// entries while holding this lock.
					if (_updaterByReportName.TryGetValue(reportName, out var updater))
					{
						await updater.DeleteReportAsync(timelinePublishKey, cancellationToken).ConfigureAwait(false);
					}
				}
			}
		}

		/// <summary>
		/// Deletes all reports from local storage.
		/// </summary>
		public async Task DeleteAllReportsAsync(string reportName, CancellationToken cancellationToken)
		{
			if (_lockByReportName.TryGetValue(reportName, out var asyncLock))
			{
				using (await asyncLock.LockAsync(cancellationToken).ConfigureAwait(false))
				{
					if (_updaterByReportName.TryGetValue(reportName, out var updater))
					{
						await updater.DeleteAllReportsAsync(cancellationToken).ConfigureAwait(false);
					}
				}
			}
		}

		private async Task StartGeneratingAsync(IReportGenerator reportGenerator, CancellationToken cancellationToken)
		{
			ApplicationLog.WriteInfo($"Report '{ReportNames.Get(reportGenerator)}' started.");
			PublishStatusChanged(new ReportStatusChanged(ReportStatusChangeType.ReportGeneratorStarted, reportGenerator, null, null));

			// Disposed in the outer finally, whichever way the loop ends.
			var timelineCacheUpdateWaiter = new TimelineCacheUpdateWaiter(_timelineCacheUpdatedObservable);

			try
			{
				// Startup delay; cancellation here throws into the outer catch, which publishes an
				// error and rethrows.
				await Task.Delay(TimeSpan.FromSeconds(3), cancellationToken).ConfigureAwait(false);
				using (var updater = new ReportUpdater(
					_timelineService,
					_timelineCache,
					_timelineCacheUpdatedObservable,
					reportGenerator,
					_deviceInfoReader))
				{
					var asyncLock = new AsyncLock();
					// Only from here on can the delete methods reach this updater and lock.
					_updaterByReportName.TryAdd(ReportNames.Get(reportGenerator), updater);
					_lockByReportName.TryAdd(ReportNames.Get(reportGenerator), asyncLock);

					// Per-timeline errors reported by the updater are republished as ReportError
					// events carrying the timeline publish key.
					var statusChangedSubscription = updater.Observe()
						.Subscribe(e =>
						{
							PublishStatusChanged(new ReportStatusChanged(
								ReportStatusChangeType.ReportError, reportGenerator, e.TimelinePublishKey, e.Exception));
						});
					try
					{
						while (!cancellationToken.IsCancellationRequested)
						{
							bool hasUpdated = false;
							using (Profiler.NewTask($"ReportGenerator.{ReportNames.Get(reportGenerator)}"))
							{
								try
								{
									using (await asyncLock.LockAsync(cancellationToken).ConfigureAwait(false))
									{
										hasUpdated = await updater.PerformUpdateAsync(cancellationToken).ConfigureAwait(false);
									}
								}
								catch (Exception ex) when (!(ex is OperationCanceledException) || !cancellationToken.IsCancellationRequested)
								{
									ApplicationLog.WriteError(ex);
									hasUpdated = false;
									PublishStatusChanged(new ReportStatusChanged(
										ReportStatusChangeType.ReportGeneratorError, reportGenerator, null, ex));
								}
							}

							// After an update that changed nothing, waits for a timeline cache
							// update or 3 seconds, whichever comes first; after a successful
							// update, loops immediately. WhenAny does not throw on cancellation,
							// so the loop ends through its while check.
							if (!hasUpdated)
							{
								await Task.WhenAny(timelineCacheUpdateWaiter.Wait(), Task.Delay(TimeSpan.FromSeconds(3), cancellationToken));
								timelineCacheUpdateWaiter.Reset();
							}
						}
					}
					finally
					{
						statusChangedSubscription.Dispose();
						// Uses CancellationToken.None so cleanup still runs after cancellation,
						// and waits for any delete in progress before removing the entries.
						using (await asyncLock.LockAsync(CancellationToken.None).ConfigureAwait(false))
						{
							_lockByReportName.TryRemove(ReportNames.Get(reportGenerator), out var _);
							_updaterByReportName.TryRemove(ReportNames.Get(reportGenerator), out var _);
						}
					}
				}

				// After a stop this throws, so the catch publishes a ReportGeneratorError and the
				// finally then publishes ReportGeneratorStopped.
				cancellationToken.ThrowIfCancellationRequested();
			}
			catch (Exception ex)
			{
				PublishStatusChanged(new ReportStatusChanged(ReportStatusChangeType.ReportGeneratorError, reportGenerator, null, ex));
				throw;
			}
			finally
			{
				timelineCacheUpdateWaiter.Dispose();
				ApplicationLog.WriteInfo($"Report '{ReportNames.Get(reportGenerator)}' stopped.");
				PublishStatusChanged(new ReportStatusChanged(ReportStatusChangeType.ReportGeneratorStopped, reportGenerator, null, null));
			}
		}

		/// <summary>
		/// Collects garbage, then waits a minute before the next run. Cancellation during either
		/// call throws out of the loop, so the task ends cancelled.
		/// </summary>
		private async Task StartGarbageCollectorAsync(CancellationToken cancellationToken)
		{
			using (Profiler.NewTask("ReportUpdateController.StartGarbageCollector"))
			{
				while (!cancellationToken.IsCancellationRequested)
				{
					await _reportGarbageCollector.CollectGarbageAsync(cancellationToken).ConfigureAwait(false);

					// Run garbage collector every minute at most.
					await Task.Delay(TimeSpan.FromMinutes(1), cancellationToken).ConfigureAwait(false);
				}
				cancellationToken.ThrowIfCancellationRequested();
			}
		}
		
		/// <summary>
		/// Publishes synchronously under the subject's lock; Observe's ObserveOn moves delivery to
		/// subscribers off this thread.
		/// </summary>
		private void PublishStatusChanged(ReportStatusChanged value)
		{
			lock (_statusChangedSubject)
			{
				_statusChangedSubject.OnNext(value);
			}
		}
	}
}
