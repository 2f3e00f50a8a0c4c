/*
 * Asks each enabled report generator, one after another in registration order, to collect its
 * garbage. Each call is awaited before the next starts, so an exception from one generator ends
 * the run before the generators after it.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Shared.Storage.Reporting
{
    /// <summary>
    /// Lets every switched-on generator remove what deleted reports left behind.
    /// </summary>
    public class ReportGarbageCollector
    {
        private readonly ReportGeneratorRegistry _registry;

        public ReportGarbageCollector(ReportGeneratorRegistry registry)
        {
            _registry = registry;
        }

        public async Task CollectGarbageAsync(CancellationToken cancellationToken)
        {
            foreach (var generator in _registry.GetEnabledReportGenerators())
            {
                await generator.CollectGarbageAsync(cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
