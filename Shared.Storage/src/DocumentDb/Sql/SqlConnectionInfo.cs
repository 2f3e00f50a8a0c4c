using System;

namespace Shared.Storage.DocumentDb.Sql
{
    /// <summary>
    /// A connection string and the password that goes with it. Two infos are equal when both are.
    /// </summary>
    public sealed class SqlConnectionInfo : IEquatable<SqlConnectionInfo>
    {
        public SqlConnectionInfo(string connectionString, string password)
        {
            ConnectionString = connectionString;
            Password = password;
        }

        public string ConnectionString { get; }

        public string Password { get; }

        public bool Equals(SqlConnectionInfo other)
        {
            return other != null && ConnectionString == other.ConnectionString && Password == other.Password;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as SqlConnectionInfo);
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(ConnectionString, Password);
        }

        /// <summary>
        /// The connection string without the password, which names the database in keys and logs.
        /// </summary>
        public override string ToString()
        {
            return ConnectionString;
        }
    }
}
