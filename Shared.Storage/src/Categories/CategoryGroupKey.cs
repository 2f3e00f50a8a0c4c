namespace Shared.Storage.Categories
{
    /// <summary>
    /// A group of one timeline type, by the hash of its key.
    /// </summary>
    public class CategoryGroupKey
    {
        public CategoryGroupKey(string timelineType, string groupKeyHash)
        {
            TimelineType = timelineType;
            GroupKeyHash = groupKeyHash;
        }

        public string TimelineType { get; }

        public string GroupKeyHash { get; }

        public string Format()
        {
            return TimelineType + "/" + GroupKeyHash;
        }
    }
}
