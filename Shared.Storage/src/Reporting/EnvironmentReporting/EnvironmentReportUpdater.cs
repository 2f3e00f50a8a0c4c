/*
 * Fills in the hooks of MirrorReportUpdater for environments taken from TimelineEnvironmentCache.
 * The constructor hands the base the key and stamp of both sides, which are EnvironmentId and
 * Timestamp in each case. GetValues supplies the source values, and CreateReportValue turns one of
 * them into a report value. The remaining overrides forward each read, update and delete to
 * IEnvironmentReportDatabase, so the class keeps no state beyond its two dependencies.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ManicTime.Storage;
using Shared.Storage.Timelines.Diagnostics;

namespace Shared.Storage.Reporting.EnvironmentReporting
{
    /// <summary>
    /// Mirrors the timeline environments into the environment report.
    /// </summary>
    public class EnvironmentReportUpdater : MirrorReportUpdater<string, TimelineEnvironment, ReportEnvironment>
    {
        private readonly IEnvironmentReportDatabase _environmentReportDatabase;
        private readonly TimelineEnvironmentCache _environmentCache;

        public EnvironmentReportUpdater(IEnvironmentReportDatabase environmentReportDatabase, TimelineEnvironmentCache environmentCache)
            : base(e => e.EnvironmentId, e => e.EnvironmentId, e => e.Timestamp, e => e.Timestamp)
        {
            _environmentReportDatabase = environmentReportDatabase;
            _environmentCache = environmentCache;
        }

        protected override TimelineEnvironment[] GetValues() => _environmentCache.Environments;

        /// <summary>
        /// Other starts empty, so a value built from the cache never carries extra fields.
        /// </summary>
        protected override ReportEnvironment CreateReportValue(TimelineEnvironment environment) => new ReportEnvironment
        {
            EnvironmentId = environment.EnvironmentId,
            DeviceName = environment.DeviceName,
            UpdatedUtcTime = environment.UpdatedUtcTime,
            Timestamp = environment.Timestamp,
            Other = new Dictionary<string, string>()
        };

        protected override Task<RandomSequence> GetReportTimestampAsync(CancellationToken cancellationToken) => _environmentReportDatabase.GetReportTimestampAsync(cancellationToken);

        protected override Task<ReportEnvironment[]> GetReportValuesAsync(CancellationToken cancellationToken) => _environmentReportDatabase.GetEnvironmentsAsync(cancellationToken);

        /// <summary>
        /// The four arguments are wrapped, unchanged, in one EnvironmentReportUpdate.
        /// </summary>
        protected override Task<RandomSequence> UpdateReportAsync(RandomSequence timestamp, ReportEnvironment[] create, ReportEnvironment[] update, string[] delete, CancellationToken cancellationToken) =>
            _environmentReportDatabase.UpdateReportAsync(new EnvironmentReportUpdate(timestamp, create, update, delete), cancellationToken);

        protected override Task DeleteReportAsync(RandomSequence timestamp, CancellationToken cancellationToken) => _environmentReportDatabase.DeleteReportAsync(timestamp, cancellationToken);
    }
}
