/*
 * Keeps a report in step with values from a cache by comparing them with a local copy of the
 * report's rows, keyed by id, and sending only the creates, updates and deletes that differ. The
 * copy and the report's stamp are reloaded when no stamp is held or more than a minute has passed
 * since the last read. The stamp returned by each write replaces the held one. A failed write
 * drops both the stamp and the copy, so the next update starts again from the database.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ManicTime.Storage;

namespace Shared.Storage.Reporting
{
    /// <summary>
    /// Mirrors the values of a cache into a report, sending only the differences. The report's
    /// stamp is read again at most once a minute, so writes by others are picked up; on any
    /// failure the copy is dropped and read again.
    /// </summary>
    public abstract class MirrorReportUpdater<TKey, TValue, TReportValue>
    {
        private readonly Func<TValue, TKey> _getId;
        private readonly Func<TReportValue, TKey> _getReportId;
        private readonly Func<TValue, RandomSequence> _getTimestamp;
        private readonly Func<TReportValue, RandomSequence> _getReportTimestamp;
        /// <summary>
        /// Restarted after every stamp read; its elapsed time decides when the next read is due.
        /// </summary>
        private readonly Stopwatch _reportRefreshStopwatch = Stopwatch.StartNew();
        /// <summary>
        /// Null when no report is known or the copy was dropped; null forces a read and turns off
        /// the no-change shortcut in UpdateAsync.
        /// </summary>
        private RandomSequence _reportTimestamp;
        private Dictionary<TKey, TReportValue> _reportCache = new Dictionary<TKey, TReportValue>();

        protected MirrorReportUpdater(Func<TValue, TKey> getId, Func<TReportValue, TKey> getReportId, Func<TValue, RandomSequence> getTimestamp, Func<TReportValue, RandomSequence> getReportTimestamp)
        {
            _getId = getId;
            _getReportId = getReportId;
            _getTimestamp = getTimestamp;
            _getReportTimestamp = getReportTimestamp;
        }

        protected abstract TValue[] GetValues();
        protected abstract TReportValue CreateReportValue(TValue value);
        protected abstract Task<RandomSequence> GetReportTimestampAsync(CancellationToken cancellationToken);
        protected abstract Task<TReportValue[]> GetReportValuesAsync(CancellationToken cancellationToken);
        protected abstract Task<RandomSequence> UpdateReportAsync(RandomSequence timestamp, TReportValue[] create, TReportValue[] update, TKey[] delete, CancellationToken cancellationToken);
        protected abstract Task DeleteReportAsync(RandomSequence timestamp, CancellationToken cancellationToken);

        public async Task UpdateAsync(CancellationToken cancellationToken)
        {
            var values = GetValues();
            if (_reportTimestamp == null || _reportRefreshStopwatch.Elapsed > TimeSpan.FromMinutes(1))
                await RefreshReportTimestampFromDbAsync(cancellationToken).ConfigureAwait(false);

            // Nothing is sent only when a report is known and the values and the copy hold the
            // same ids with equal stamps. With no report, an update goes out even when there are
            // no values.
            if (_reportTimestamp != null && values.Length == _reportCache.Count
                && values.All(v => _reportCache.TryGetValue(_getId(v), out var r) && Equals(_getTimestamp(v), _getReportTimestamp(r))))
                return;

            // Example: values A(stamp 1) and B(stamp 2) against a copy of A(stamp 1) and C give
            // create [B], no update and delete [C].
            var create = values.Where(v => !_reportCache.ContainsKey(_getId(v))).Select(CreateReportValue).ToArray();
            var update = values.Where(v => _reportCache.TryGetValue(_getId(v), out var r) && !Equals(_getTimestamp(v), _getReportTimestamp(r))).Select(CreateReportValue).ToArray();
            var delete = _reportCache.Keys.Except(values.Select(_getId)).ToArray();
            try
            {
                _reportTimestamp = await UpdateReportAsync(_reportTimestamp, create, update, delete, cancellationToken).ConfigureAwait(false);
                // The copy is rebuilt from all values rather than patched; two values with the
                // same report id make ToDictionary throw, and the catch turns that into a reload
                // on the next update.
                _reportCache = values.Select(CreateReportValue).ToDictionary(_getReportId);
            }
            catch (Exception)
            {
                _reportTimestamp = null;
                _reportCache = new Dictionary<TKey, TReportValue>();
                throw;
            }
        }

        public async Task DeleteAsync(CancellationToken cancellationToken)
        {
            // Reads the stamp from the database rather than using the held one; with no report,
            // nothing is deleted and the held state is left untouched.
            var timestamp = await GetReportTimestampAsync(cancellationToken).ConfigureAwait(false);
            if (timestamp == null)
                return;
            await DeleteReportAsync(timestamp, cancellationToken).ConfigureAwait(false);
            _reportTimestamp = null;
            _reportCache = new Dictionary<TKey, TReportValue>();
        }

        /// <summary>
        /// The next update reads the report's stamp again.
        /// </summary>
        public void ClearCache()
        {
            _reportTimestamp = null;
        }

        private async Task RefreshReportTimestampFromDbAsync(CancellationToken cancellationToken)
        {
            var timestamp = await GetReportTimestampAsync(cancellationToken).ConfigureAwait(false);
            // Rows are reloaded only when the stamp changed, so an unchanged report costs one
            // stamp read.
            if (!Equals(timestamp, _reportTimestamp))
            {
                _reportTimestamp = timestamp;
                _reportCache = timestamp == null
                    ? new Dictionary<TKey, TReportValue>()
                    : (await GetReportValuesAsync(cancellationToken).ConfigureAwait(false)).ToDictionary(_getReportId);
            }
            _reportRefreshStopwatch.Restart();
        }
    }
}
