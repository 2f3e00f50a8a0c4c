using Shared.Storage.Reporting.ActivityReport.Sql;

namespace Shared.Storage.PostgreSql.Reporting.ActivityReport
{
	public class PostgreSqlActivityReportDbVersionUpdater_2_3_0_0 : SqlActivityReportDbVersionUpdater_2_3_0_0
	{
		public PostgreSqlActivityReportDbVersionUpdater_2_3_0_0()
		{
			// This literal is not interpolated, so '{}' needs no escaping; a null Other reads as
			// '{}'.
			CreateGetScript = batchSize => "select ReportId, GroupId, Name, coalesce(Other, '{}') from Ar_Group " +
				$"where ReportId = @ReportId and GroupId > @LastGroupId order by GroupId limit {batchSize}";
			PatchUpperKeyScript =
				"update Ar_CommonGroup set UpperKey = upper(substr(Key, 1, 400)) where UpperKey is null;" +
				"update Ar_CommonGroupList set UpperKey = upper(substr(Key, 1, 400)) where UpperKey is null;";
		}
	}
}
