using Shared.Storage.Reporting.ActivityReport.Sql;

namespace Shared.Storage.MsSql.Reporting.ActivityReport
{
	public class MsSqlActivityReportDbVersionUpdater_2_3_0_0 : SqlActivityReportDbVersionUpdater_2_3_0_0
	{
		public MsSqlActivityReportDbVersionUpdater_2_3_0_0()
		{
			// The doubled braces yield a literal '{}' in the interpolated string, so a null Other
			// reads as '{}'.
			CreateGetScript = batchSize => $"select top ({batchSize}) ReportId, GroupId, Name, coalesce(Other, '{{}}') from Ar_Group " +
				"where ReportId = @ReportId and GroupId > @LastGroupId order by GroupId";
			PatchUpperKeyScript =
				"update Ar_CommonGroup set UpperKey = upper(substring([Key], 1, 400)) where UpperKey is null;" +
				"update Ar_CommonGroupList set UpperKey = upper(substring([Key], 1, 400)) where UpperKey is null;";
		}
	}
}
