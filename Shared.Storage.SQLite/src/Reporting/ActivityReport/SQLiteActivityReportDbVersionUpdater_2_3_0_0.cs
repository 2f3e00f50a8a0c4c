using Shared.Storage.Reporting.ActivityReport.Sql;

namespace Shared.Storage.SQLite.Reporting.ActivityReport
{
	/// <summary>
	/// Reads groups page by page (a group without Other reads as an empty object) and fills the
	/// upper-cased keys still missing.
	/// </summary>
	public class SQLiteActivityReportDbVersionUpdater_2_3_0_0 : SqlActivityReportDbVersionUpdater_2_3_0_0
	{
		public SQLiteActivityReportDbVersionUpdater_2_3_0_0()
		{
			CreateGetScript = batchSize => "select ReportId, GroupId, Name, coalesce(Other, '{}') from Ar_Group " +
				$"where ReportId = @ReportId and GroupId > @LastGroupId order by GroupId limit {batchSize}";
			PatchUpperKeyScript =
				"update Ar_CommonGroup set UpperKey = upper(substr(Key, 1, 400)) where UpperKey is null;" +
				"update Ar_CommonGroupList set UpperKey = upper(substr(Key, 1, 400)) where UpperKey is null;";
		}
	}
}
