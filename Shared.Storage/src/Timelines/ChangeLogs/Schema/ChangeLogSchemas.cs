/*
 * Defines the fixed set of change log schemas as static instances built from two entity-type
 * tables. Application, Document and ComputerUsage use the group table and name Group's type as
 * their base. Tag uses the group-list table and names GroupList's type as its base. Get finds a
 * schema by its type name among All, which turns a stored schema name back into a schema.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Shared.Storage.Timelines.ChangeLogs.Schema
{
    /// <summary>
    /// The known timeline schemas. Group timelines (applications, documents, computer usage)
    /// record activities in groups; group-list timelines (tags) record activities in lists of
    /// groups.
    /// </summary>
    public static class ChangeLogSchemas
    {
        /// <summary>
        /// Every schema declared here is at version 1.0.
        /// </summary>
        private static readonly Version Version1 = new Version(1, 0);

        /// <summary>
        /// Folder and Group have a unique key field; Group refers to a folder, and Activity refers
        /// to a group and a related activity.
        /// </summary>
        private static readonly Dictionary<string, EntityTypeSchema> GroupEntityTypes = new Dictionary<string, EntityTypeSchema>
        {
            { EntityTypes.Folder, new EntityTypeSchema("key") },
            { EntityTypes.Group, new EntityTypeSchema("key", "folderId") },
            { EntityTypes.Activity, new EntityTypeSchema(null, "groupId", "relatedActivityId") }
        };

        /// <summary>
        /// Same as the group table plus GroupList, whose groupIds field holds an array of ids, and
        /// the groupListId reference on Activity.
        /// </summary>
        private static readonly Dictionary<string, EntityTypeSchema> GroupListEntityTypes = new Dictionary<string, EntityTypeSchema>
        {
            { EntityTypes.Folder, new EntityTypeSchema("key") },
            { EntityTypes.Group, new EntityTypeSchema("key", "folderId") },
            { EntityTypes.GroupList, new EntityTypeSchema(null, "groupIds") },
            { EntityTypes.Activity, new EntityTypeSchema(null, "groupId", "groupListId", "relatedActivityId") }
        };

        public static ChangeLogSchema Group { get; } = new ChangeLogSchema(new SchemaType("Group", Version1), GroupEntityTypes);
        public static ChangeLogSchema GroupList { get; } = new ChangeLogSchema(new SchemaType("GroupList", Version1), GroupListEntityTypes);
        /// <summary>
        /// Reads Group.Type, so Group must stay declared above; static initializers run in text
        /// order, and if they were moved, null would be passed as the base type.
        /// </summary>
        public static ChangeLogSchema Application { get; } = new ChangeLogSchema(new SchemaType("Application", Version1, Group.Type), GroupEntityTypes);
        public static ChangeLogSchema Document { get; } = new ChangeLogSchema(new SchemaType("Document", Version1, Group.Type), GroupEntityTypes);
        public static ChangeLogSchema ComputerUsage { get; } = new ChangeLogSchema(new SchemaType("ComputerUsage", Version1, Group.Type), GroupEntityTypes);
        public static ChangeLogSchema Tag { get; } = new ChangeLogSchema(new SchemaType("Tag", Version1, GroupList.Type), GroupListEntityTypes);

        /// <summary>
        /// Declared after all six schemas, which it reads while initializing.
        /// </summary>
        public static ChangeLogSchema[] All { get; } = { Group, GroupList, Application, Document, ComputerUsage, Tag };

        /// <summary>
        /// The schema of that name; throws for an unknown one.
        /// </summary>
        public static ChangeLogSchema Get(string name)
        {
            // Names are compared with ==, which is case-sensitive and ordinal.
            return All.FirstOrDefault(s => s.Type.Name == name) ?? throw new ArgumentOutOfRangeException(nameof(name), name, "Unknown schema.");
        }
    }
}
