/*
 * Holds one SQL statement with the parameter array given to Create, kept as is; calling Create
 * with no parameters gives an empty array.
 */
namespace Shared.Storage.Databases
{
    /// <summary>
    /// One statement with its parameters.
    /// </summary>
    public class DbQuery
    {
        private DbQuery(string sql, DbQueryParameter[] parameters)
        {
            Sql = sql;
            Parameters = parameters;
        }

        public string Sql { get; }

        public DbQueryParameter[] Parameters { get; }

        public static DbQuery Create(string sql, params DbQueryParameter[] parameters)
        {
            return new DbQuery(sql, parameters);
        }
    }
}
