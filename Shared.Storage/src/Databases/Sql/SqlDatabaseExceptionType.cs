/*
 * Error kinds that ISqlDatabaseProvider.GetExceptionType can report; other errors give null.
 */
namespace Shared.Storage.Databases.Sql
{
    public enum SqlDatabaseExceptionType
    {
        DuplicateKey,
        DatabaseReadOnly
    }
}
