using System.Linq;
using ManicTime.Storage;
using Shared.Storage.Timelines.ChangeLogs;

namespace Shared.Storage.Reporting
{
    /// <summary>
    /// The merged effect of an entity's changes in one batch: its state before (null for a
    /// create) and after, and the last change that made it.
    /// </summary>
    public class ReportChange
    {
        public ReportChange(Change change)
        {
            EntityId = change.EntityId;
            LastChangeId = change.ChangeId;
            switch (change.ChangeType)
            {
                case ChangeType.Update:
                    NewState = change.NewValues;
                    OldState = new EntityValues(change.NewValues.Where(kv => !change.OldValues.ContainsKey(kv.Key)).Concat(change.OldValues.Where(kv => kv.Value != null)));
                    break;
                case ChangeType.Delete:
                    NewState = OldState = change.NewValues.Any() ? change.NewValues : change.OldValues;
                    break;
                default:
                    NewState = change.NewValues;
                    break;
            }
        }

        private ReportChange(int entityId, RandomSequence lastChangeId, EntityValues oldState, EntityValues newState)
        {
            EntityId = entityId;
            LastChangeId = lastChangeId;
            OldState = oldState;
            NewState = newState;
        }

        public int EntityId { get; }
        public RandomSequence LastChangeId { get; }
        public EntityValues OldState { get; }
        public EntityValues NewState { get; }

        /// <summary>
        /// This update followed by another one: the state before both, after the later one.
        /// </summary>
        public ReportChange Update(Change change)
        {
            return new ReportChange(EntityId, change.ChangeId, OldState, change.NewValues);
        }

        /// <summary>
        /// A delete, by the given change, of the entity as it was before this update.
        /// </summary>
        public ReportChange ApplyOldState(RandomSequence changeId)
        {
            return new ReportChange(EntityId, changeId, OldState, OldState);
        }
    }
}
