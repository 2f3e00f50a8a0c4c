// ReSharper disable UnusedAutoPropertyAccessor.Local
// ReSharper disable UnusedMember.Local
namespace Shared.Storage.DatabaseInitialization.Sql
{
    /// <summary>
    /// Stored as JSON in the registry under the lock key. A lock matches a process only when both
    /// id and name match, which guards against a reused process id.
    /// </summary>
    internal class DatabaseLockDto
    {
        public int ProcessId { get; set; }
        
        public string ProcessName { get; set; }
    }
}
