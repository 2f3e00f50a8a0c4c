/*
 * Supplies the SQLite forms of the activity report's SQL fragments, with the reports connection
 * built from settings through the connection string factory. Time is shifted back by shiftDayStart
 * hours with date modifiers such as '-4 hours', so early hours count toward the previous day.
 */
using System;
using Oblatix.ManicTime.Shared;
using Shared.Storage.Databases;
using Shared.Storage.Databases.Sql;
using Shared.Storage.DocumentDb.Sql;
using Shared.Storage.Reporting.ActivityReport.Sql;
using Shared.Storage.Reporting.ReportQueries;

namespace Shared.Storage.SQLite.Reporting.ActivityReport
{
	/// <summary>
	/// The activity report's SQL on SQLite, over the reports database from settings
	/// (databases.Reports.SQLite).
	/// </summary>
	public class SQLiteActivityReportDatabaseProvider : SqlActivityReportDatabaseProvider
	{
		private readonly IGlobalAppSettingsSnapshot _appSettingsSnapshot;
		private readonly ISQLiteConnectionStringFactory _connectionStringFactory;

		public SQLiteActivityReportDatabaseProvider(IGlobalAppSettingsSnapshot appSettingsSnapshot, ISQLiteConnectionStringFactory connectionStringFactory)
		{
			_appSettingsSnapshot = appSettingsSnapshot;
			_connectionStringFactory = connectionStringFactory;
		}

		public override SqlConnectionInfo ConnectionInfo => _appSettingsSnapshot.GetSQLiteConnectionString(_connectionStringFactory, DatabaseName, "SQLite", "ManicTimeReports.db");

		protected override string ChunkedDeleteSql(string table, string condition, int count)
		{
			// SQLite's delete takes no limit by default, so rows are chosen by rowid in a limited
			// subquery.
			return $"delete from {table} where rowid in (select rowid from {table} where {condition}{LimitSql(count)})";
		}

		/// <summary>
		/// strftime('%H') gives the hour as text, which is cast for the arithmetic. For example,
		/// with shift 6 and hour 3: (3 + 18) % 24 = 21.
		/// </summary>
		protected override string HourOfDaySql(string hourColumn, int shiftDayStart) => $"((cast(strftime('%H', {hourColumn}) as integer) + {24 - shiftDayStart % 24}) % 24)";

		protected override string DayOfWeekSql(ActivityReportTimeTableRule timeTableRule, int shiftDayStart)
		{
			// Without the column, %w of the shifted hour gives 0 for Sunday through 6 for
			// Saturday.
			return timeTableRule.ContainsDayOfWeekColumn
				? $"((DayOfWeek + case when cast(strftime('%H', Hour) as integer) < {shiftDayStart} then 6 else 0 end) % 7)"
				: $"cast(strftime('%w', Hour, '{-shiftDayStart} hours') as integer)";
		}

		public override string GetDateSql(string hourColumn, GroupByTime dateType, DayOfWeek firstDayOfWeek, int shiftDayStart)
		{
			// The modifier is negative; for example, shiftDayStart 4 gives '-4 hours'.
			var shift = $"'{-shiftDayStart} hours'";
			switch (dateType)
			{
				case GroupByTime.Day:
					return $"datetime({hourColumn}, {shift}, 'start of day')";
				case GroupByTime.Week:
					// Goes back from the shifted day's start by the days since the week's first
					// day. For example, with Sunday first (0) and a Tuesday (%w 2): (2 + 7) % 7 =
					// 2.
					return $"datetime({hourColumn}, {shift}, 'start of day', '-' || ((cast(strftime('%w', {hourColumn}, {shift}) as integer) + {7 - (int)firstDayOfWeek}) % 7) || ' days')";
				case GroupByTime.Month:
					return $"datetime({hourColumn}, {shift}, 'start of month')";
				case GroupByTime.Year:
					return $"datetime({hourColumn}, {shift}, 'start of year')";
				default:
					throw new ArgumentOutOfRangeException(nameof(dateType), dateType, null);
			}
		}
	}
}
