namespace Shared.Storage.DatabaseInitialization
{
    /// <summary>
    /// The name under which this process holds database locks, when not its process name.
    /// </summary>
    public interface IDatabaseLockCurrentProcessNameProvider
    {
        string GetCurrentProcessName();
    }
}
