using System;
using Oblatix.ManicTime.Shared;
using Shared.Storage.DocumentDb.Sql;
using Shared.Storage.Reporting.ActivityReport.Sql;
using Shared.Storage.Reporting.ReportQueries;

namespace Shared.Storage.MsSql.Reporting
{
	/// <summary>
	/// The activity report's SQL on MS SQL Server (T-SQL), over the reports database from settings
	/// (databases.Reports.MsSql, else the core database). Days of the week are counted from a
	/// known Sunday, so they do not depend on the server's DATEFIRST.
	/// </summary>
	public class MsSqlActivityReportDatabaseProvider : SqlActivityReportDatabaseProvider
	{
		private const string Sunday = "'19000107'";

		private readonly IGlobalAppSettingsSnapshot _appSettingsSnapshot;

		public MsSqlActivityReportDatabaseProvider(IGlobalAppSettingsSnapshot appSettingsSnapshot)
		{
			_appSettingsSnapshot = appSettingsSnapshot;
		}

		public override SqlConnectionInfo ConnectionInfo => MsSqlDocumentDatabaseServiceProvider.GetConnectionInfo(_appSettingsSnapshot, DatabaseName);

		protected override string KeyColumn => "[Key]";

		/// <summary>
		/// Follows an order by, as T-SQL has no limit.
		/// </summary>
		protected override string LimitSql(int count) => $" offset 0 rows fetch next {count} rows only";

		protected override string ChunkedDeleteSql(string table, string condition, int count) => $"delete top ({count}) from {table} where {condition}";

		protected override string HourOfDaySql(string hourColumn, int shiftDayStart) => $"((datepart(hour, {hourColumn}) + {24 - shiftDayStart % 24}) % 24)";

		protected override string DayOfWeekSql(ActivityReportTimeTableRule timeTableRule, int shiftDayStart)
		{
			return timeTableRule.ContainsDayOfWeekColumn
				? $"((DayOfWeek + case when datepart(hour, Hour) < {shiftDayStart} then 6 else 0 end) % 7)"
				: $"(datediff(day, {Sunday}, {Shifted("Hour", shiftDayStart)}) % 7)";
		}

		public override string GetDateSql(string hourColumn, GroupByTime dateType, DayOfWeek firstDayOfWeek, int shiftDayStart)
		{
			var shifted = Shifted(hourColumn, shiftDayStart);
			switch (dateType)
			{
				case GroupByTime.Day:
					return $"cast(cast({shifted} as date) as datetime2)";
				case GroupByTime.Week:
					return $"dateadd(day, -((datediff(day, {Sunday}, {shifted}) % 7 + {7 - (int)firstDayOfWeek}) % 7), cast(cast({shifted} as date) as datetime2))";
				case GroupByTime.Month:
					return $"cast(datefromparts(year({shifted}), month({shifted}), 1) as datetime2)";
				case GroupByTime.Year:
					return $"cast(datefromparts(year({shifted}), 1, 1) as datetime2)";
				default:
					throw new ArgumentOutOfRangeException(nameof(dateType), dateType, null);
			}
		}

		private static string Shifted(string hourColumn, int shiftDayStart) => $"dateadd(hour, {-shiftDayStart}, {hourColumn})";
	}
}
