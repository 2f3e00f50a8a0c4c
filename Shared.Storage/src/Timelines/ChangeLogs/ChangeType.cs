namespace Shared.Storage.Timelines.ChangeLogs
{
    public enum ChangeType
    {
        New = 0,
        /// <summary>
        /// Another name for New.
        /// </summary>
        Create = New,
        Update = 1,
        Delete = 2
    }
}
