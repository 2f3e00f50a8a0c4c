using System;
using Shared.Storage.Timelines.ChangeLogs.Schema;

namespace Shared.Storage.Reporting
{
    public static class ReportGroupTypeMap
    {
        /// <summary>
        /// A group's stored group type, else its folder's key, when it names a report group type;
        /// otherwise the type of its timeline's schema: tags for tag timelines, documents for
        /// document timelines, applications for the rest.
        /// </summary>
        public static ReportGroupType GetGroupType(string schemaName, string storedGroupType, string folderKey)
        {
            if (Enum.TryParse<ReportGroupType>(storedGroupType, true, out var groupType) || Enum.TryParse(folderKey, true, out groupType))
                return groupType;
            if (schemaName == ChangeLogSchemas.Tag.Type.Name)
                return ReportGroupType.Tag;
            return schemaName == ChangeLogSchemas.Document.Type.Name ? ReportGroupType.Document : ReportGroupType.Application;
        }
    }
}
