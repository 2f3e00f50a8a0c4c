/*
 * Stores categories and category groups as typed documents in a DocumentDatabase, and counts saves
 * so that caches can tell when to read again. The constructor registers both document types. A
 * category's id is its number and a group's id is its formatted key. Each timestamp lives in the
 * document metadata rather than in the JSON, and it is copied back onto the object when read.
 * Reads open a connection and fetch every document of a type. Saves copy the value, stamp
 * UpdatedUtcTime, create or update the document, and then raise the version.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using ManicTime.Storage;
using Newtonsoft.Json;
using Shared.Storage.DocumentDb;

namespace Shared.Storage.Categories
{
    /// <summary>
    /// Categories and category groups are documents of the core database.
    /// </summary>
    public class CategoryDatabase
    {
        private readonly DocumentDatabase _database;
        /// <summary>
        /// Only SaveAsync changes this, through Interlocked. Version reads it without a lock.
        /// </summary>
        private int _version;

        public CategoryDatabase(DocumentDatabase database)
        {
            _database = database;
            // The second SetComputedTimestamp lambda parses a stored timestamp and returns its
            // successor from RandomSequence.Next, formatted again.
            _database.Documents.Configure(DocumentConfiguration.Create<Category>()
                .SetDocumentType("Category")
                .SetId(c => c.CategoryId.ToString(), true)
                .SetComputedTimestamp(c => c.Timestamp?.Format(), t => RandomSequence.Parse(t).Next().Format())
                .DoNotSerialize(c => c.Timestamp)
                .SetUpdateDocumentMetadata((c, m) =>
                {
                    // The id was written from CategoryId as decimal text, so int.Parse restores
                    // the number; a non-numeric id would throw here.
                    c.CategoryId = int.Parse(m.Id);
                    c.Timestamp = RandomSequence.Parse(m.Timestamp);
                    return c;
                }));
            _database.Documents.Configure(DocumentConfiguration.Create<CategoryGroup>()
                .SetDocumentType("CategoryGroup")
                .SetId(c => c.CategoryGroupKey.Format(), false)
                .SetComputedTimestamp(c => c.Timestamp?.Format(), t => RandomSequence.Parse(t).Next().Format())
                .DoNotSerialize(c => c.Timestamp)
                .SetUpdateDocumentMetadata((c, m) =>
                {
                    // A group takes only its timestamp from the metadata; its key stays in the
                    // serialized CategoryGroupKey.
                    c.Timestamp = RandomSequence.Parse(m.Timestamp);
                    return c;
                }));
        }

        /// <summary>
        /// Grows with every save, so caches know when to read again.
        /// </summary>
        public int Version => _version;

        public Task<Category[]> GetCategoriesAsync(CancellationToken cancellationToken) => GetAllAsync<Category>(cancellationToken);

        public Task<CategoryGroup[]> GetCategoryGroupsAsync(CancellationToken cancellationToken) => GetAllAsync<CategoryGroup>(cancellationToken);

        public Task<Category> SaveCategoryAsync(Category category, CancellationToken cancellationToken) => SaveAsync(category, category.Timestamp, cancellationToken);

        public Task<CategoryGroup> SaveCategoryGroupAsync(CategoryGroup categoryGroup, CancellationToken cancellationToken) => SaveAsync(categoryGroup, categoryGroup.Timestamp, cancellationToken);

        /// <summary>
        /// Each call opens its own connection and disposes of it once the query has returned.
        /// </summary>
        private async Task<T[]> GetAllAsync<T>(CancellationToken cancellationToken)
        {
            using (var connection = await _database.Database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
            {
                return await _database.Documents.GetAsync<T>(connection, DocumentQuery.All, cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Creates a value without a timestamp, or updates one whose timestamp is the stored one.
        /// </summary>
        private async Task<T> SaveAsync<T>(T value, RandomSequence timestamp, CancellationToken cancellationToken)
        {
            // A JSON round trip makes a new object, so stamping UpdatedUtcTime leaves the caller's
            // value untouched; the caller gets the saved document back instead.
            var document = JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(value));
            if (document is Category category)
                category.UpdatedUtcTime = DateTime.UtcNow;
            if (document is CategoryGroup categoryGroup)
                categoryGroup.UpdatedUtcTime = DateTime.UtcNow;
            using (var connection = await _database.Database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
            {
                // A null timestamp means the value was never stored, so it is created. For
                // example, a new Category with a null Timestamp is created, while one read through
                // GetCategoriesAsync carries its metadata timestamp and is updated.
                var saved = timestamp == null
                    ? await _database.Documents.CreateAsync(connection, document, cancellationToken).ConfigureAwait(false)
                    : await _database.Documents.UpdateAsync(connection, document, cancellationToken).ConfigureAwait(false);
                // The version rises only after the store call returns, so a save that throws does
                // not make caches read again; Interlocked keeps concurrent saves from losing an
                // increment.
                Interlocked.Increment(ref _version);
                return saved;
            }
        }
    }
}
