/*
 * Adapts ReportUpdateController to the startup service lifecycle. StartAsync starts the loops and
 * reports success at once without awaiting them. StopAsync forwards its token to
 * StopUpdatingAsync, where it bounds only the wait for the loops to finish.
 */
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.StartupServices;

namespace Shared.Storage.Reporting
{
	public class ReportUpdateService : IStartupService
	{
		private readonly ReportUpdateController _reportUpdateController;

		public ReportUpdateService(ReportUpdateController reportUpdateController)
		{
			_reportUpdateController = reportUpdateController;
		}

		public Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
		{
			_reportUpdateController.StartUpdating();
			return Task.FromResult(StartupServiceStartResult.Success);
		}

		public Task StopAsync(CancellationToken cancellationToken)
		{
			return _reportUpdateController.StopUpdatingAsync(cancellationToken);
		}
	}
}
