using System;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.DeviceInformation;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.Caching;

namespace Shared.Storage.Reporting
{
	public partial class ReportUpdateController
	{
		/// <summary>
		/// Injected dependencies and started tasks of ReportUpdateController. _generatorTasks stays
		/// null until StartUpdating runs, and StopUpdatingAsync skips all stopping work while it is
		/// null; after that, both task fields are polled until every task completes.
		/// </summary>
		private readonly ITimelineService _timelineService;
		private readonly ITimelineCache _timelineCache;
		private readonly IObservable<TimelineCacheUpdated> _timelineCacheUpdatedObservable;
		private readonly ReportGeneratorRegistry _reportGeneratorRegistry;
		private readonly ReportGarbageCollector _reportGarbageCollector;
		private readonly IGlobalAppSettingsSnapshot _appSettingsSnapshot;
		private readonly IDeviceInfoReader _deviceInfoReader;
		private Task[] _generatorTasks;
		private Task _garbageCollectorTask;
	}
}
