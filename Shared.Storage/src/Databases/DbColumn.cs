using System;

namespace Shared.Storage.Databases
{
    /// <summary>
    /// A column name with its CLR type, which binds null values on insert.
    /// </summary>
    public class DbColumn
    {
        private DbColumn(string name, Type type)
        {
            Name = name;
            Type = type;
        }

        public string Name { get; }

        public Type Type { get; }

        public static DbColumn Create<T>(string name)
        {
            return new DbColumn(name, Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T));
        }
    }
}
