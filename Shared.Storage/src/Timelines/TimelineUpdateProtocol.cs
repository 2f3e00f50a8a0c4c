namespace Shared.Storage.Timelines
{
    /// <summary>
    /// How clients send a timeline: as a change log, or as activities that carry their own source
    /// ids.
    /// </summary>
    public enum TimelineUpdateProtocol
    {
        ChangeLog = 0,
        Activities = 1
    }
}
