using System;
using System.Collections.Generic;
using System.Linq;
using ManicTime.Storage;

namespace Shared.Storage.Timelines.ChangeLogs
{
    /// <summary>
    /// One entry of a timeline's change log. NewValues is the entity's whole state after the
    /// change (the last state for a delete); OldValues holds the previous values of the fields an
    /// update changed, null for a field that did not exist, and is empty for a create.
    /// </summary>
    public class Change
    {
        public Change(RandomSequence changeId, ChangeType changeType, string entityType, int entityId, EntityValues oldValues, EntityValues newValues, bool isUndo, DateTime createdUtcTime)
        {
            ChangeId = changeId;
            ChangeType = changeType;
            EntityType = entityType;
            EntityId = entityId;
            OldValues = oldValues ?? EntityValues.Empty;
            NewValues = newValues ?? EntityValues.Empty;
            IsUndo = isUndo;
            CreatedUtcTime = createdUtcTime;
        }

        public RandomSequence ChangeId { get; }
        public ChangeType ChangeType { get; }
        public string EntityType { get; }
        public int EntityId { get; }
        public EntityValues OldValues { get; }
        public EntityValues NewValues { get; }
        /// <summary>
        /// Marks a change made to undo earlier ones.
        /// </summary>
        public bool IsUndo { get; }
        public DateTime CreatedUtcTime { get; }

        public static Change CreateNew(RandomSequence changeId, string entityType, int entityId, EntityValues values)
        {
            return new Change(changeId, ChangeType.New, entityType, entityId, EntityValues.Empty, values, false, DateTime.UtcNow);
        }

        /// <summary>
        /// An update of this entity to the given state; null when the state is unchanged.
        /// </summary>
        public Change CreateUpdate(RandomSequence changeId, EntityValues newValues)
        {
            return CreateUpdate(() => changeId, newValues);
        }

        /// <summary>
        /// An update of this entity to the given state, taking a change id only when the state
        /// differs; null when it does not.
        /// </summary>
        public Change CreateUpdate(Func<RandomSequence> getNextChangeId, EntityValues newValues)
        {
            var oldValues = GetChangedFields(NewValues, newValues);
            return oldValues.Any()
                ? new Change(getNextChangeId(), ChangeType.Update, EntityType, EntityId, new EntityValues(oldValues), newValues, false, DateTime.UtcNow)
                : null;
        }

        public Change CreateDelete(RandomSequence changeId)
        {
            return new Change(changeId, ChangeType.Delete, EntityType, EntityId, NewValues, NewValues, false, DateTime.UtcNow);
        }

        /// <summary>
        /// The change that reverts this one: a create is deleted, an update is set back to the old
        /// values. A delete is not undone here.
        /// </summary>
        public Change CreateUndo(RandomSequence changeId)
        {
            switch (ChangeType)
            {
                case ChangeType.New:
                    return new Change(changeId, ChangeType.Delete, EntityType, EntityId, NewValues, NewValues, true, DateTime.UtcNow);
                case ChangeType.Update:
                    var previousValues = NewValues.Where(kv => !OldValues.ContainsKey(kv.Key)).Concat(OldValues.Where(kv => kv.Value != null));
                    return new Change(changeId, ChangeType.Update, EntityType, EntityId, new EntityValues(GetChangedFields(NewValues, new EntityValues(previousValues))), new EntityValues(previousValues), true, DateTime.UtcNow);
                default:
                    throw new InvalidOperationException($"A {ChangeType} change cannot be undone.");
            }
        }

        /// <summary>
        /// The fields whose value differs between the states, with the value they had before.
        /// </summary>
        private static KeyValuePair<string, object>[] GetChangedFields(EntityValues before, EntityValues after)
        {
            return before.Select(kv => kv.Key).Union(after.Select(kv => kv.Key))
                .Where(key => !Newtonsoft.Json.Linq.JToken.DeepEquals(before.GetToken(key), after.GetToken(key)))
                .Select(key => new KeyValuePair<string, object>(key, before.GetToken(key)))
                .ToArray();
        }
    }
}
