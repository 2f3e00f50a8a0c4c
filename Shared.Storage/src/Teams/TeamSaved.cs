namespace Shared.Storage.Teams
{
    /// <summary>
    /// A team was saved; TeamAfterSave is null when it was deleted.
    /// </summary>
    public class TeamSaved
    {
        public TeamSaved(int teamId, Team teamAfterSave)
        {
            TeamId = teamId;
            TeamAfterSave = teamAfterSave;
        }

        public int TeamId { get; }

        public Team TeamAfterSave { get; }
    }
}
