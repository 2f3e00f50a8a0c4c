namespace Shared.Storage.Reporting
{
    /// <summary>
    /// The kind of a group in reports; stored as a byte, so the values stay fixed.
    /// </summary>
    public enum ReportGroupType : byte
    {
        Application = 1,
        Document = 2,
        WebSite = 3,
        Tag = 4,
        StartTags = 5,
        SpecificTags = 6
    }
}
