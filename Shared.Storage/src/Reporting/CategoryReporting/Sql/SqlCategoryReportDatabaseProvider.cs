/*
 * Builds the category and category group table descriptions once, from the given name prefix,
 * through CategoryReportTables. The two properties then return those same instances.
 */
using Shared.Storage.Databases;

namespace Shared.Storage.Reporting.CategoryReporting.Sql
{
    public class SqlCategoryReportDatabaseProvider : ISqlCategoryReportDatabaseProvider
    {
        public SqlCategoryReportDatabaseProvider(string tablePrefix)
        {
            CategoryTable = CategoryReportTables.CategoryTable(tablePrefix);
            CategoryGroupTable = CategoryReportTables.CategoryGroupTable(tablePrefix);
        }

        public DbTable CategoryTable { get; }
        public DbTable CategoryGroupTable { get; }
    }
}
