using System;

namespace Shared.Storage.Timelines.ChangeLogs.Schema
{
    /// <summary>
    /// A change log schema's name and version, and the base schema it extends (none for a base
    /// schema).
    /// </summary>
    public class SchemaType
    {
        public SchemaType(string name, Version version, SchemaType baseType = null)
        {
            Name = name;
            Version = version;
            BaseType = baseType;
        }

        public string Name { get; }

        public Version Version { get; }

        public SchemaType BaseType { get; }
    }
}
