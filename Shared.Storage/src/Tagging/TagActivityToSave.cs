using Oblatix.ManicTime.Shared;

namespace Shared.Storage.Tagging
{
    /// <summary>
    /// A tag activity to keep or save; ActivityId is null for a new one.
    /// </summary>
    public class TagActivityToSave
    {
        public TagActivityToSave(int? activityId, string tagCombination, string notes, ActivityTimeInterval timeInterval)
        {
            ActivityId = activityId;
            TagCombination = tagCombination;
            Notes = notes;
            TimeInterval = timeInterval;
        }

        public int? ActivityId { get; }
        public string TagCombination { get; }
        public string Notes { get; }
        public ActivityTimeInterval TimeInterval { get; }
    }
}
