using Oblatix.ManicTime.Shared;

namespace Shared.Storage.Reporting.ActivityReport
{
    /// <summary>
    /// A group list as all timelines share it, under one common id per common key.
    /// </summary>
    public class ActivityReportCommonGroupList
    {
        public int CommonId { get; set; }
        public ActivityReportCommonKey CommonKey { get; set; }
        public string Key { get; set; }
        public string Name { get; set; }
        public string Color { get; set; }
        public bool IsBillable { get; set; }

        /// <summary>
        /// From a row in the column order of the CommonGroupList table.
        /// </summary>
        public static ActivityReportCommonGroupList Create(object[] row)
        {
            return new ActivityReportCommonGroupList
            {
                CommonId = row[0].AsInt32(),
                CommonKey = new ActivityReportCommonKey(row[1].AsByte(), row[2].AsString()),
                Key = row[3].AsString(),
                Name = row[4].AsString(),
                Color = row[5].AsString(),
                IsBillable = row[6].AsNullableBoolean() ?? false
            };
        }
    }
}
