using System.Collections.Generic;

namespace Shared.Storage.Reporting
{
    /// <summary>
    /// A batch of changes merged per entity type and id into creates, updates, deletes and
    /// phantom deletes (entities created and deleted within the batch).
    /// </summary>
    public class ReportChanges
    {
        public ReportChanges(
            Dictionary<string, Dictionary<int, ReportChange>> createByEntityTypeAndId,
            Dictionary<string, Dictionary<int, ReportChange>> updateByEntityTypeAndId,
            Dictionary<string, Dictionary<int, ReportChange>> deleteByEntityTypeAndId,
            Dictionary<string, Dictionary<int, ReportChange>> phantomDeleteByEntityTypeAndId)
        {
            CreateByEntityTypeAndId = createByEntityTypeAndId;
            UpdateByEntityTypeAndId = updateByEntityTypeAndId;
            DeleteByEntityTypeAndId = deleteByEntityTypeAndId;
            PhantomDeleteByEntityTypeAndId = phantomDeleteByEntityTypeAndId;
        }

        public Dictionary<string, Dictionary<int, ReportChange>> CreateByEntityTypeAndId { get; }
        public Dictionary<string, Dictionary<int, ReportChange>> UpdateByEntityTypeAndId { get; }
        public Dictionary<string, Dictionary<int, ReportChange>> DeleteByEntityTypeAndId { get; }
        public Dictionary<string, Dictionary<int, ReportChange>> PhantomDeleteByEntityTypeAndId { get; }
    }
}
