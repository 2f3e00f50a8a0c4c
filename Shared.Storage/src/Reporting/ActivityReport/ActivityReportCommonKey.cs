using System;

namespace Shared.Storage.Reporting.ActivityReport
{
    /// <summary>
    /// The identity of a group or group list across timelines: its report group type and the hash
    /// of its key.
    /// </summary>
    public class ActivityReportCommonKey : IEquatable<ActivityReportCommonKey>
    {
        public ActivityReportCommonKey(byte reportGroupType, string keyHash)
        {
            ReportGroupType = reportGroupType;
            KeyHash = keyHash;
        }

        public ActivityReportCommonKey(ReportGroup group) : this(group.ReportGroupType, group.KeyHash)
        {
        }

        public ActivityReportCommonKey(ReportGroupList groupList) : this(groupList.ReportGroupType, groupList.KeyHash)
        {
        }

        public byte ReportGroupType { get; }

        public string KeyHash { get; }

        public bool Equals(ActivityReportCommonKey other)
        {
            return other != null && ReportGroupType == other.ReportGroupType && KeyHash == other.KeyHash;
        }

        public override bool Equals(object obj) => Equals(obj as ActivityReportCommonKey);

        public override int GetHashCode() => HashCode.Combine(ReportGroupType, KeyHash);
    }
}
