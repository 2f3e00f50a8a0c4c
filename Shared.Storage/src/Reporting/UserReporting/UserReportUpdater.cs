/*
 * Mirrors the cached server users into the user report database. It keeps a local copy of the
 * report timestamp and the report users, and re-reads both from the database when they are unknown
 * or more than a minute old. It sends only the creates, updates and deletes found by comparing
 * user timestamps. Any failed write clears the local copy, so the next call starts again from the
 * database.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Profiling;
using ManicTime.Storage;
using Shared.Storage.Users.Caching;

namespace Shared.Storage.Reporting.UserReporting;

public class UserReportUpdater {
  readonly IUserReportDatabase _userReportDatabase;
  readonly UserCache _userCache;
  /// <summary>
  /// Null means the report state is unknown or no report exists; UpdateAsync then passes null, so
  /// the database creates the report.
  /// </summary>
  RandomSequence _reportTimestamp;
  Dictionary<int, ReportUser> _reportUserCache;

  /// <summary>
  /// Measures the time since the last refresh from the database.
  /// </summary>
  readonly Stopwatch _reportRefreshStopwatch;

  public UserReportUpdater(IUserReportDatabase userReportDatabase, UserCache userCache) {
    _userReportDatabase = userReportDatabase;
    _userCache = userCache;

    _reportUserCache = new Dictionary<int, ReportUser>();
    _reportRefreshStopwatch = Stopwatch.StartNew();
  }

  public async Task UpdateAsync(CancellationToken cancellationToken) {
    using var _ = Profiler.Task("UserReportUpdater.Update");

    var users = _userCache.Users;

    if (_reportTimestamp == null
        || _reportRefreshStopwatch.Elapsed > TimeSpan.FromMinutes(1))
      await RefreshReportTimestampFromDbAsync(cancellationToken).ConfigureAwait(false);

    // Nothing has changed when the counts match and every user's timestamp equals the stored one.
    // With a null timestamp the write still runs, so the report document gets created.
    if (_reportTimestamp != null && users.Length == _reportUserCache.Count &&
        users.All(u => Equals(u.Timestamp, _reportUserCache.GetValueOrDefault(u.UserId)?.Timestamp)))
      return;

    // Users missing from the local copy are created; users whose timestamp differs are updated.
    var createUsers = users.Where(u => !_reportUserCache.ContainsKey(u.UserId)).Select(CreateReportUser)
                           .ToArray();

    var updateUsers = (
                        from u in users let ru = _reportUserCache.GetValueOrDefault(u.UserId)
                        where ru != null && !Equals(ru.Timestamp, u.Timestamp)
                        select CreateReportUser(u)
                      ).ToArray();

    // Deletes are taken from the same snapshot as the creates and updates, which the local copy
    // is rebuilt from.
    var deleteUsers = (
                        from u1 in _reportUserCache.Values
                        where users.All(u2 => u2.UserId != u1.UserId)
                        select u1.UserId
                      ).ToArray();

    var update = new UserReportUpdate(_reportTimestamp, createUsers, updateUsers, deleteUsers);

    try {
      _reportTimestamp = await _userReportDatabase.UpdateReportAsync(update, cancellationToken)
                                                  .ConfigureAwait(false);

      // The local copy is rebuilt from the same snapshot that produced the diff, so users added to
      // the cache in the meantime show up as creates on the next call.
      _reportUserCache = users.Select(CreateReportUser).ToDictionary(u => u.UserId);
    }
    catch (Exception) {
      // Forgets all local state, so the next UpdateAsync reloads from the database.
      _reportTimestamp = null;
      _reportUserCache = new Dictionary<int, ReportUser>();
      throw;
    }
  }

  public async Task DeleteAsync(CancellationToken cancellationToken) {
    using var _ = Profiler.Task("UserReportUpdater.Delete");
    // Uses the stored timestamp, not the local one, so the delete matches the report as it is now;
    // if no report exists there is nothing to do.
    var timestamp = await _userReportDatabase.GetReportTimestampAsync(cancellationToken).ConfigureAwait(false);

    if (timestamp == null)
      return;

    await _userReportDatabase.DeleteReportAsync(timestamp, cancellationToken).ConfigureAwait(false);

    _reportTimestamp = null;
    _reportUserCache = new Dictionary<int, ReportUser>();
  }

  public void ClearCache() {
    // Only the timestamp is dropped. The next refresh reloads users only when the stored timestamp
    // is not null.
    _reportTimestamp = null;
  }

  async Task RefreshReportTimestampFromDbAsync(CancellationToken cancellationToken) {
    var timestamp = await _userReportDatabase.GetReportTimestampAsync(cancellationToken).ConfigureAwait(false);

    // Users are reloaded only when the timestamp has changed; a null timestamp leaves an empty
    // copy.
    if (!Equals(timestamp, _reportTimestamp)) {
      _reportTimestamp = timestamp;
      _reportUserCache = _reportTimestamp == null
                           ? new Dictionary<int, ReportUser>()
                           : (await _userReportDatabase.GetUsersAsync(cancellationToken).ConfigureAwait(false))
                             .ToDictionary(u => u.UserId);
    }

    // Restarted even when nothing changed, so the next check comes a minute later.
    _reportRefreshStopwatch.Restart();
  }

  ReportUser CreateReportUser(Users.ServerUser user) {
    // DisplayName falls back to Name when it is null, and Other starts empty.
    return new ReportUser {
      UserId = user.UserId,
      Key = user.UserKey,
      Username = user.Username,
      DisplayName = user.DisplayName ?? user.Name,
      Name = user.Name,
      UpdatedUtcTime = user.UpdatedUtcTime,
      Timestamp = user.Timestamp,
      Other = new Dictionary<string, string>()
    };
  }
}
