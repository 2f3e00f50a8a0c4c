using ManicTime.Storage;

namespace Shared.Storage.Timelines
{
    /// <summary>
    /// How far a subscriber (a report) has read a timeline: Position is the last change it took.
    /// </summary>
    public class TimelineSubscription
    {
        public string SubscriberName { get; set; }
        public string TimelinePublishKey { get; set; }
        public RandomSequence Position { get; set; }
        public RandomSequence Timestamp { get; set; }
    }
}
