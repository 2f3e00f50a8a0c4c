using Oblatix.ManicTime.Shared;

namespace Shared.Storage.Reporting.ActivityReport
{
    /// <summary>
    /// A group as all timelines share it, under one common id per common key.
    /// </summary>
    public class ActivityReportCommonGroup
    {
        public int CommonId { get; set; }
        public ActivityReportCommonKey CommonKey { get; set; }
        public string GroupType { get; set; }
        public string Key { get; set; }
        public string Name { get; set; }
        public string Color { get; set; }
        public byte[] Icon16 { get; set; }
        public byte[] Icon32 { get; set; }
        public bool IsBillable { get; set; }

        /// <summary>
        /// From a row in the column order of the CommonGroup table.
        /// </summary>
        public static ActivityReportCommonGroup Create(object[] row)
        {
            return new ActivityReportCommonGroup
            {
                CommonId = row[0].AsInt32(),
                CommonKey = new ActivityReportCommonKey(row[1].AsByte(), row[2].AsString()),
                GroupType = row[3].AsString(),
                Key = row[4].AsString(),
                Name = row[5].AsString(),
                Color = row[6].AsString(),
                Icon16 = row[7].IsNull() ? null : (byte[])row[7],
                Icon32 = row[8].IsNull() ? null : (byte[])row[8],
                IsBillable = row[9].AsNullableBoolean() ?? false
            };
        }
    }
}
