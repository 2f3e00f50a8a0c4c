namespace Shared.Storage.DocumentDb
{
    /// <summary>
    /// What the store keeps beside a document's body: its id and its timestamp.
    /// </summary>
    public class DocumentMetadata
    {
        public DocumentMetadata(string id, string timestamp)
        {
            Id = id;
            Timestamp = timestamp;
        }

        public string Id { get; }

        public string Timestamp { get; }
    }
}
