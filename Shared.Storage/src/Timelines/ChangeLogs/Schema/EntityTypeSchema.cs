namespace Shared.Storage.Timelines.ChangeLogs.Schema
{
    /// <summary>
    /// One entity type of a schema: the field that must be unique per timeline (null when none)
    /// and the fields that hold ids of other entities.
    /// </summary>
    public class EntityTypeSchema
    {
        public EntityTypeSchema(string keyFieldName, params string[] referenceFields)
        {
            KeyFieldName = keyFieldName;
            ReferenceFields = referenceFields;
        }

        public string KeyFieldName { get; }

        public string[] ReferenceFields { get; }
    }
}
