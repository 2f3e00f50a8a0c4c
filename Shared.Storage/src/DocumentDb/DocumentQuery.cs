namespace Shared.Storage.DocumentDb
{
    /// <summary>
    /// Which documents of a type to read or delete: all, or those with the given ids, optionally
    /// only when their timestamp matches.
    /// </summary>
    public class DocumentQuery
    {
        private DocumentQuery(string[] ids, string timestamp)
        {
            Ids = ids;
            Timestamp = timestamp;
        }

        public static DocumentQuery All { get; } = new DocumentQuery(null, null);

        public string[] Ids { get; }

        public string Timestamp { get; }

        public DocumentQuery WithIds(params string[] ids)
        {
            return new DocumentQuery(ids, Timestamp);
        }

        public DocumentQuery WithTimestamp(string timestamp)
        {
            return new DocumentQuery(Ids, timestamp);
        }
    }
}
