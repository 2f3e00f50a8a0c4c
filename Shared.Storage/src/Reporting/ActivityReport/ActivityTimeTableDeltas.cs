/*
 * Pairs the time-table entries to insert with those to delete, both fixed at construction; neither
 * array is checked for null.
 */
namespace Shared.Storage.Reporting.ActivityReport
{
    public class ActivityTimeTableDeltas
    {
        public ActivityTimeTableEntry[] Inserts { get; }
        public ActivityTimeTableEntry[] Deletions { get; }

        public ActivityTimeTableDeltas(ActivityTimeTableEntry[] inserts, ActivityTimeTableEntry[] deletions)
        {
            Inserts = inserts;
            Deletions = deletions;
        }
    }
}
