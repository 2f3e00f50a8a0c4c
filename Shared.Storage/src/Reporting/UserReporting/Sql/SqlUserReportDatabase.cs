/*
 * Stores a user report in SQL: one named document holds the report's timestamp, and a separate
 * user table holds one row per user. An update runs inside a single transaction that writes the
 * report document, then deletes, updates and creates user rows, and commits only after every step
 * has succeeded. Deleting the report removes the document only when the caller's timestamp
 * matches, then empties the user table. The table and SQL text come from the injected provider,
 * whose column names and order must match the rows built here.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Json;
using Oblatix.ManicTime.Shared.Profiling;
using ManicTime.Storage;
using Newtonsoft.Json;
using Shared.Storage.Databases;
using Shared.Storage.Databases.Sql;
using Shared.Storage.DocumentDb;

namespace Shared.Storage.Reporting.UserReporting.Sql;

public class SqlUserReportDatabase : IUserReportDatabase {
  public SqlUserReportDatabase(string reportName, ISqlDatabase database,
                               ISqlUserReportDatabaseProvider userReportDatabaseProvider,
                               SqlDocumentDatabase documentDatabase) {
    _publicReportName = ReportNames.GetPublicName(reportName);
    _databaseProvider = userReportDatabaseProvider;
    _documentDatabase = documentDatabase;
    _database = database;

    // Registers how UserReportDto is stored: the public report name is the document ID, and
    // Timestamp is kept out of the serialized body. The computed-timestamp rule parses the stored
    // timestamp and formats the sequence's Next value.
    _documentDatabase.Configure<UserReportDto>(
      DocumentConfiguration.Create<UserReportDto>()
                           .SetDocumentType("UserReport")
                           .SetId(r => r.ReportName, false)
                           .DisableSequence()
                           .SetComputedTimestamp(t => t.Timestamp, t => RandomSequence.Parse(t).Next().Format())
                           .DoNotSerialize(t => t.Timestamp)
                           .SetUpdateDocumentMetadata((r, dm) => {
                             // Copies the document metadata's ID and timestamp back into the DTO.
                             r.ReportName = dm.Id;
                             r.Timestamp = dm.Timestamp;
                             return r;
                           }));
  }

  /// <summary>
  /// Returns null when no report document exists for this name; SingleOrDefault throws if the query
  /// yields more than one.
  /// </summary>
  public async Task<RandomSequence> GetReportTimestampAsync(CancellationToken cancellationToken) {
    using var _ = Profiler.Task("UserReport.GetReport");

    using var connection = await _database.OpenConnectionAsync(cancellationToken);

    return (await _documentDatabase.GetAsync<UserReportDto>(connection,
                                                            DocumentQuery.All.WithIds(_publicReportName),
                                                            cancellationToken))
           .Select(r => RandomSequence.Parse(r.Timestamp)).SingleOrDefault();
  }

  public async Task<RandomSequence> UpdateReportAsync(UserReportUpdate update,
                                                      CancellationToken cancellationToken) {
    using var _ = Profiler.Task("UserReport.Update");

    // All report and user writes share this transaction; if any step throws, Commit is never
    // reached.
    using var transaction = await _database.StartTransactionAsync(cancellationToken).ConfigureAwait(false);
    var updatedReport = await UpdateReportAsync(transaction, update, cancellationToken).ConfigureAwait(false);

    // Deletes run first, then updates, then creates. Each step is skipped when its array is empty,
    // so an update with no user changes still writes the report document.
    if (update.DeleteUsers.Any())
      await DeleteUsersAsync(transaction, update.DeleteUsers, cancellationToken).ConfigureAwait(false);

    if (update.UpdateUsers.Any())
      await UpdateUsersAsync(transaction, update.UpdateUsers, cancellationToken).ConfigureAwait(false);

    if (update.CreateUsers.Any())
      await CreateUsersAsync(transaction, update.CreateUsers, cancellationToken).ConfigureAwait(false);

    transaction.Commit();

    // UserReportUpdater stores this value and passes it back as the timestamp of its next update.
    return RandomSequence.Parse(updatedReport.Timestamp);
  }

  public async Task DeleteReportAsync(RandomSequence timestamp, CancellationToken cancellationToken) {
    using var _ = Profiler.Task("UserReport.Delete");
    using var transaction = await _database.StartTransactionAsync(cancellationToken).ConfigureAwait(false);

    // Only a document whose ID and timestamp both match is deleted. A count other than 1, for
    // example when the stored timestamp differs, throws, and the user rows stay untouched because
    // the transaction is not committed.
    if (await _documentDatabase.DeleteAsync<UserReportDto>(transaction,
                                                           DocumentQuery.All.WithIds(_publicReportName)
                                                                        .WithTimestamp(timestamp.Format()),
                                                           cancellationToken) != 1)
      throw new DBConcurrencyException($"User report '{_publicReportName}' not deleted.");

    cancellationToken.ThrowIfCancellationRequested();
    // Removes every user row, not only the ones known to the caller.
    await transaction.ExecuteNonQueryAsync(_databaseProvider.DeleteAllUsersSql(), cancellationToken)
                     .ConfigureAwait(false);

    transaction.Commit();
  }

  public async Task<ReportUser[]> GetUsersAsync(CancellationToken cancellationToken) {
    using var _ = Profiler.Task("UserReport.GetUsers");

    using var connection = await _database.OpenConnectionAsync(cancellationToken);

    // Reads columns by position, so the indexes must follow the select list of GetAllUsersSql.
    // ToArray materializes the rows before the connection is disposed at method exit. Other holds
    // JSON text and is parsed back into a dictionary.
    return connection.EnumerateValues(_databaseProvider.GetAllUsersSql())
                     .Select(r => new ReportUser {
                       UserId = r[0].AsInt32(),
                       Key = r[1].AsString(),
                       Username = r[2].AsString(),
                       DisplayName = r[3].AsString(),
                       Name = r[4].AsString(),
                       UpdatedUtcTime = r[5].AsUtcDateTime(),
                       Timestamp = RandomSequence.Parse(r[6].AsString()),
                       Other = JsonConvert.DeserializeObject<Dictionary<string, string>>(r[7].AsString())
                     }).ToArray();
  }

  /// <summary>
  /// A null update timestamp means no report exists yet, so a fresh document is created; otherwise
  /// the DTO carries the caller's timestamp into the document update.
  /// </summary>
  async Task<UserReportDto> UpdateReportAsync(IDatabaseTransaction transaction,
                                              UserReportUpdate update,
                                              CancellationToken cancellationToken) {
    using var _ = Profiler.Task("UserReport.UpdateReport");

    cancellationToken.ThrowIfCancellationRequested();

    if (update.Timestamp == null)
      return await _documentDatabase.CreateAsync(transaction,
                                                 new UserReportDto {ReportName = _publicReportName},
                                                 cancellationToken).ConfigureAwait(false);

    var userReport = new UserReportDto {
      ReportName = _publicReportName, Timestamp = update.Timestamp.Format()
    };

    return await _documentDatabase.UpdateAsync(transaction, userReport, cancellationToken).ConfigureAwait(false);
  }

  async Task CreateUsersAsync(IDatabaseTransaction transaction, ReportUser[] users,
                              CancellationToken cancellationToken) {
    using var _ = Profiler.Task("UserReport.CreateUsers");

    cancellationToken.ThrowIfCancellationRequested();

    // Values must follow the column order of UserReportTables.UserTableColumns. UpdatedUtcTime has
    // its kind set to Unspecified before storage, and GetUsersAsync reads it back as UTC; Other is
    // stored as JSON.
    var userParameters = users.Select(u => DbRow.Create(u.UserId, u.Key, u.Username, u.DisplayName, u.Name,
                                                        DateTime.SpecifyKind(u.UpdatedUtcTime,
                                                                             DateTimeKind.Unspecified),
                                                        u.Timestamp.Format(),
                                                        JsonConvert.SerializeObject(u.Other,
                                                                                    JsonSettings.Default)))
                              .ToArray();

    await transaction.InsertRowsAsync(_databaseProvider.UserTable, userParameters, cancellationToken)
                     .ConfigureAwait(false);
  }

  async Task UpdateUsersAsync(IDatabaseTransaction transaction, ReportUser[] users,
                              CancellationToken cancellationToken) {
    using var _ = Profiler.Task("UserReport.UpdateUsers");

    // Issues one update statement per user and checks for cancellation before each one.
    foreach (var user in users) {
      cancellationToken.ThrowIfCancellationRequested();

      // Parameter names must match the @ placeholders in UpdateUserSql.
      var queryParameters = new[] {
        DbQueryParameter.Create("UserId", user.UserId), DbQueryParameter.Create("UserKey", user.Key),
        DbQueryParameter.Create("Username", user.Username),
        DbQueryParameter.Create("DisplayName", user.DisplayName),
        DbQueryParameter.Create("Name", user.Name),
        DbQueryParameter.Create("UpdatedUtcTime", DateTime.SpecifyKind(user.UpdatedUtcTime, DateTimeKind.Unspecified)),
        DbQueryParameter.Create("Timestamp", user.Timestamp.Format()),
        DbQueryParameter.Create("Other", JsonConvert.SerializeObject(user.Other, JsonSettings.Default))
      };

      // Exactly one row must change. Zero rows, for example when the user's row is gone, throws,
      // and the whole transaction is left uncommitted.
      if (await transaction.ExecuteNonQueryAsync(_databaseProvider.UpdateUserSql(), queryParameters, cancellationToken)
                           .ConfigureAwait(false) != 1)
        throw new DBConcurrencyException($"User '{user.UserId}' not updated.");
    }
  }

  async Task DeleteUsersAsync(IDatabaseTransaction transaction, int[] users, CancellationToken cancellationToken) {
    using var _ = Profiler.Task("UserReport.DeleteUsers");

    // Splits the IDs into batches of SqlSettings.ParameterBatchSize to cap the parameters per
    // statement. Names restart at 0 in each batch: a batch of 3 IDs becomes UserId0, UserId1 and
    // UserId2, and the clause in (@UserId0, @UserId1, @UserId2).
    foreach (var userBatch in users.Batch(SqlSettings.ParameterBatchSize)) {
      cancellationToken.ThrowIfCancellationRequested();

      var queryParameters = userBatch.Select((id, i) => DbQueryParameter.Create("UserId" + i, id)).ToArray();

      // Unlike updates, the affected row count is not checked, so users that are already missing
      // are passed over.
      await transaction
            .ExecuteNonQueryAsync(_databaseProvider.DeleteUsersSql(queryParameters.Select(p => p.Name)),
                                  queryParameters, cancellationToken).ConfigureAwait(false);
    }
  }

  /// <summary>
  /// Name from ReportNames.GetPublicName, used as the report document ID and in error messages.
  /// </summary>
  readonly string _publicReportName;
  readonly ISqlUserReportDatabaseProvider _databaseProvider;
  readonly SqlDocumentDatabase _documentDatabase;
  readonly ISqlDatabase _database;
}
