using System;

namespace Shared.Storage.Databases
{
    /// <summary>
    /// Names the database type (as the settings name it) and the role of the database that an
    /// IDatabaseServiceProvider registers, for example ("SQLite", "Document").
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class DatabaseServiceProviderAttribute : Attribute
    {
        public DatabaseServiceProviderAttribute(string databaseType, string role)
        {
            DatabaseType = databaseType;
            Role = role;
        }

        public string DatabaseType { get; }

        public string Role { get; }
    }
}
