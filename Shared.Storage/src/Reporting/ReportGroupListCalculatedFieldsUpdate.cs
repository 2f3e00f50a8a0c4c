namespace Shared.Storage.Reporting
{
    /// <summary>
    /// A group list whose key changed because one of its groups was renamed.
    /// </summary>
    public class ReportGroupListCalculatedFieldsUpdate
    {
        public ReportGroupListCalculatedFieldsUpdate(int groupListId, string oldKey)
        {
            GroupListId = groupListId;
            OldKey = oldKey;
        }

        public int GroupListId { get; }

        public string OldKey { get; }
    }
}
