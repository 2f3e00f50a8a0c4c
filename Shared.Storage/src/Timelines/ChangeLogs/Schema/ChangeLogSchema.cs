using System.Collections.Generic;

namespace Shared.Storage.Timelines.ChangeLogs.Schema
{
    public class ChangeLogSchema
    {
        public ChangeLogSchema(SchemaType type, IReadOnlyDictionary<string, EntityTypeSchema> entityTypes)
        {
            Type = type;
            EntityTypes = entityTypes;
        }

        public SchemaType Type { get; }

        /// <summary>
        /// Indexed by entity type; an unknown type throws KeyNotFoundException.
        /// </summary>
        public IReadOnlyDictionary<string, EntityTypeSchema> EntityTypes { get; }
    }
}
