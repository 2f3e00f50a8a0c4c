/*
 * Supplies the category and category group tables that SqlCategoryReportDatabase reads and writes.
 */
using Shared.Storage.Databases;

namespace Shared.Storage.Reporting.CategoryReporting.Sql
{
    public interface ISqlCategoryReportDatabaseProvider
    {
        DbTable CategoryTable { get; }
        DbTable CategoryGroupTable { get; }
    }
}
