using ManicTime.Storage;

namespace Shared.Storage.Reporting
{
    /// <summary>
    /// One timeline's report of one generator: how far it has read the timeline
    /// (SubscriptionPosition) and its stamp for optimistic concurrency.
    /// </summary>
    public class Report
    {
        public int ReportId { get; set; }
        public string ReportName { get; set; }
        public string TimelinePublishKey { get; set; }
        public string TimelineKey { get; set; }
        public string SubscriptionKey { get; set; }
        public RandomSequence SubscriptionPosition { get; set; }
        public RandomSequence Timestamp { get; set; }
    }
}
