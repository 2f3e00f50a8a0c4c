/*
 * Defines the user table's columns and names the table from a prefix.
 */
using System;
using Shared.Storage.Databases;

namespace Shared.Storage.Reporting.UserReporting.Sql;

public static class UserReportTables {
  /// <summary>
  /// Row values written by CreateUsersAsync and read by GetUsersAsync follow this column order.
  /// </summary>
  static readonly DbColumn[] UserTableColumns = {
    DbColumn.Create<int>("UserId"), DbColumn.Create<string>("UserKey"), DbColumn.Create<string>("Username"),
    DbColumn.Create<string>("DisplayName"), DbColumn.Create<string>("Name"),
    DbColumn.Create<DateTime>("UpdatedUtcTime"), DbColumn.Create<string>("Timestamp"),
    DbColumn.Create<string>("Other")
  };

  public static DbTable UserTable(string tablePrefix) {
    // The prefix is joined directly to "User": prefix "X" gives the table "XUser".
    return DbTable.Create($"{tablePrefix}User", UserTableColumns);
  }
}
