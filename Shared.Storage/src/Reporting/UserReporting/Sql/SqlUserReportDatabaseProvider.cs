/*
 * Builds the SQL text for a user table named from the given prefix. Each statement inlines only
 * the table name, and values are passed as parameters.
 */
using System.Collections.Generic;
using System.Linq;
using Shared.Storage.Databases;

namespace Shared.Storage.Reporting.UserReporting.Sql;

public class SqlUserReportDatabaseProvider : ISqlUserReportDatabaseProvider {
  public DbTable UserTable { get; }

  public SqlUserReportDatabaseProvider(string tablePrefix) {
    UserTable = UserReportTables.UserTable(tablePrefix);
  }

  public string GetAllUsersSql() {
    return $"select UserId, UserKey, Username, DisplayName, Name, UpdatedUtcTime, Timestamp, Other " +
           $"from {UserTable.Name} ";
  }

  /// <summary>
  /// Placeholder names here must match the parameter names that UpdateUsersAsync creates.
  /// </summary>
  public string UpdateUserSql() {
    return $"update {UserTable.Name} set " +
           $"UserKey = @UserKey, Username = @Username, DisplayName = @DisplayName, Name = @Name, " +
           $"UpdatedUtcTime = @UpdatedUtcTime, Timestamp = @Timestamp, Other = @Other where UserId = @UserId";
  }

  public string DeleteUsersSql(IEnumerable<string> userIdParameters) {
    return $"delete from {UserTable.Name} " +
           $"where UserId in ({string.Join(", ", userIdParameters.Select(p => "@" + p))})";
  }

  public string DeleteAllUsersSql() {
    return $"delete from {UserTable.Name}";
  }
}
