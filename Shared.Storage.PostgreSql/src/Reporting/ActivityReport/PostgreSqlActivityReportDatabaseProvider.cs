/*
 * Supplies the PostgreSQL forms of the activity report's SQL fragments: the reports connection,
 * the boolean literal, chunked deletes, and hour-of-day, day-of-week and date-bucket expressions.
 * Time expressions move a timestamp back by shiftDayStart hours through Shifted, so early hours
 * count toward the previous day.
 */
using System;
using Oblatix.ManicTime.Shared;
using Shared.Storage.DocumentDb.Sql;
using Shared.Storage.Reporting.ActivityReport.Sql;
using Shared.Storage.Reporting.ReportQueries;

namespace Shared.Storage.PostgreSql.Reporting.ActivityReport
{
	/// <summary>
	/// The activity report's SQL on PostgreSQL, over the reports database from settings
	/// (databases.Reports.PostgreSql, else the core database).
	/// </summary>
	public class PostgreSqlActivityReportDatabaseProvider : SqlActivityReportDatabaseProvider
	{
		private readonly IGlobalAppSettingsSnapshot _appSettingsSnapshot;

		public PostgreSqlActivityReportDatabaseProvider(IGlobalAppSettingsSnapshot appSettingsSnapshot)
		{
			_appSettingsSnapshot = appSettingsSnapshot;
		}

		public override SqlConnectionInfo ConnectionInfo => PostgreSqlDocumentDatabaseServiceProvider.GetConnectionInfo(_appSettingsSnapshot, DatabaseName);

		protected override string True => "true";

		protected override string ChunkedDeleteSql(string table, string condition, int count)
		{
			// PostgreSQL's delete takes no limit, so rows are picked by ctid in a limited
			// subquery.
			return $"delete from {table} where ctid in (select ctid from {table} where {condition}{LimitSql(count)})";
		}

		/// <summary>
		/// Adds 24 minus the shift, then wraps. For example, with shiftDayStart 4 and hour 2: (2 +
		/// 20) % 24 = 22.
		/// </summary>
		protected override string HourOfDaySql(string hourColumn, int shiftDayStart) => $"((cast(extract(hour from {hourColumn}) as integer) + {24 - shiftDayStart % 24}) % 24)";

		protected override string DayOfWeekSql(ActivityReportTimeTableRule timeTableRule, int shiftDayStart)
		{
			// With a stored DayOfWeek column, an hour before the shift start belongs to the
			// previous day. Adding 6 modulo 7 moves it one day back.
			return timeTableRule.ContainsDayOfWeekColumn
				? $"((DayOfWeek + case when extract(hour from Hour) < {shiftDayStart} then 6 else 0 end) % 7)"
				: $"cast(extract(dow from {Shifted("Hour", shiftDayStart)}) as integer)";
		}

		public override string GetDateSql(string hourColumn, GroupByTime dateType, DayOfWeek firstDayOfWeek, int shiftDayStart)
		{
			var shifted = Shifted(hourColumn, shiftDayStart);
			switch (dateType)
			{
				case GroupByTime.Day:
					return $"date_trunc('day', {shifted})";
				case GroupByTime.Week:
					// Steps back from the shifted day to the week's first day. For example, with
					// Monday first (1) and a Wednesday (dow 3): (3 + 6) % 7 = 2 days back.
					return $"(date_trunc('day', {shifted}) - ((cast(extract(dow from {shifted}) as integer) + {7 - (int)firstDayOfWeek}) % 7) * interval '1 day')";
				case GroupByTime.Month:
					return $"date_trunc('month', {shifted})";
				case GroupByTime.Year:
					return $"date_trunc('year', {shifted})";
				default:
					throw new ArgumentOutOfRangeException(nameof(dateType), dateType, null);
			}
		}

		private static string Shifted(string hourColumn, int shiftDayStart) => $"({hourColumn} - interval '{shiftDayStart} hours')";
	}
}
