/*
 * A table name, which insert SQL writes as is, and its columns, whose order sets the order of the
 * values in each DbRow.
 */
namespace Shared.Storage.Databases
{
    public class DbTable
    {
        private DbTable(string name, DbColumn[] columns)
        {
            Name = name;
            Columns = columns;
        }

        public string Name { get; }

        public DbColumn[] Columns { get; }

        public static DbTable Create(string name, params DbColumn[] columns)
        {
            return new DbTable(name, columns);
        }
    }
}
