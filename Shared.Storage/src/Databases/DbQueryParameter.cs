using System;

namespace Shared.Storage.Databases
{
    /// <summary>
    /// A named value; the name has no @ sign. The type is kept so a null value can still be sent
    /// with its database type.
    /// </summary>
    public class DbQueryParameter
    {
        public DbQueryParameter(string name, object value, Type type = null)
        {
            Name = name;
            Value = value;
            Type = type ?? value?.GetType();
        }

        public string Name { get; }

        public object Value { get; }

        public Type Type { get; }

        public static DbQueryParameter Create<T>(string name, T value)
        {
            return new DbQueryParameter(name, value, Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T));
        }
    }
}
