using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ManicTime.Storage;
using Oblatix.ManicTime.Shared.SystemInformation;
using Shared.Storage.Timelines.ChangeLogs;

namespace Shared.Storage.Timelines
{
    /// <summary>
    /// The timelines of the core database: their change logs and their subscribers' positions.
    /// </summary>
    public interface ITimelineService
    {
        Task<Timeline> GetTimelineAsync(string timelineKey, CancellationToken cancellationToken);

        Task<Timeline[]> GetTimelinesAsync(CancellationToken cancellationToken);

        /// <summary>
        /// Stores a timeline that is new and appends the changes, which must follow its last
        /// change in order. Returns the timeline as stored.
        /// </summary>
        Task<Timeline> AddChangesAsync(Timeline timeline, Change[] changes, SystemEnvironment clientEnvironment, SystemEnvironment serverEnvironment, bool isImport, CancellationToken cancellationToken);

        /// <summary>
        /// The changes with sequences from fromSequence to toSequence, both included, in order, at
        /// most maxCount of them.
        /// </summary>
        Task<TimelineChanges> GetChangesAsync(string timelineKey, int fromSequence, int toSequence, int maxCount, CancellationToken cancellationToken);

        Task<TimelineChanges> GetChangesAsync(string timelineKey, RandomSequence[] changeIds, CancellationToken cancellationToken);

        /// <summary>
        /// The source ids that clients gave the entities, by entity id; entities without one are
        /// left out.
        /// </summary>
        Task<IDictionary<int, string>> GetEntitySourceIdsAsync(string timelineKey, string entityType, int[] entityIds, CancellationToken cancellationToken);

        Task<TimelineSubscription[]> GetSubscriptionsAsync(string subscriberName, CancellationToken cancellationToken);

        /// <summary>
        /// Null when the subscriber has no subscription to the timeline.
        /// </summary>
        Task<TimelineSubscription> GetSubscriptionAsync(string subscriberName, string timelinePublishKey, CancellationToken cancellationToken);

        /// <summary>
        /// Creates the subscription, or moves it when its timestamp is the stored one.
        /// </summary>
        Task<TimelineSubscription> SaveSubscriptionAsync(TimelineSubscription subscription, CancellationToken cancellationToken);

        Task DeleteSubscriptionAsync(string subscriberName, string timelinePublishKey, CancellationToken cancellationToken);
    }
}
