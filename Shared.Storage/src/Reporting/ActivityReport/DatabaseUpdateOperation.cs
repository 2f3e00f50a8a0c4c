namespace Shared.Storage.Reporting.ActivityReport
{
    /// <summary>
    /// The kinds of write, used to name timing scopes.
    /// </summary>
    public enum DatabaseUpdateOperation
    {
        Create,
        Insert,
        Update,
        Delete
    }
}
