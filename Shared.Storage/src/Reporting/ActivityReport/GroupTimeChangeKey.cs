/*
 * Value-equality key made of an entity id and an hour, so equal pairs match when used as hash set
 * members or dictionary keys.
 */
using Oblatix.ManicTime.Shared;

namespace Shared.Storage.Reporting.ActivityReport
{
    internal class GroupTimeChangeKey
    {
        public int EntityId { get; }
        public Hour Hour { get; }

        public GroupTimeChangeKey(int entityId, Hour hour)
        {
            EntityId = entityId;
            Hour = hour;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as GroupTimeChangeKey);
        }

        private bool Equals(GroupTimeChangeKey other)
        {
            // A null or a different type compares unequal, because the as cast in the public
            // Equals yields null.
            return other != null
                   && EntityId == other.EntityId
                   && Hour.Equals(other.Hour);
        }

        public override int GetHashCode()
        {
            // Multiplication binds before XOR, so the id is scaled by 397 and then mixed with the
            // hour hash; equal keys always give equal hashes.
            return EntityId * 397 ^ Hour.GetHashCode();
        }
    }
}
