/*
 * Stores timelines and subscriptions as documents in the core database, and each timeline's
 * changes as TimelineChange rows keyed by TimelineKey and Sequence. AddChangesAsync works in one
 * transaction: it checks the caller's timestamp against the stored one, checks that the change
 * sequences continue from the last stored change, inserts the rows, writes the timeline document
 * and commits. Only then does it push the result to the timeline cache. Read methods open their
 * own connection, rebuild Change objects from rows with ToChange and attach the timeline as
 * currently stored. Subscriptions are documents whose id joins subscriber name and publish key.
 * Like timelines, they get their timestamp from document metadata.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ManicTime.Storage;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.SystemInformation;
using Shared.Storage.Databases;
using Shared.Storage.DocumentDb;
using Shared.Storage.Timelines.Caching;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Schema;

namespace Shared.Storage.Timelines
{
    /// <summary>
    /// Timelines and subscriptions are documents of the core database; the changes are rows of
    /// the TimelineChange table, numbered 1, 2, 3... per timeline by the sequence of their id.
    /// </summary>
    public class TimelineService : ITimelineService
    {
        /// <summary>
        /// The column order must match the row indexes 0 to 8 in ToChange and the value order of
        /// the insert in AddChangesAsync.
        /// </summary>
        private const string ChangeColumns = "Sequence, RandomValue, ChangeType, EntityType, EntityId, OldValues, NewValues, IsUndo, CreatedUtcTime";

        private readonly DocumentDatabase _database;
        private readonly TimelineCache _timelineCache;

        public TimelineService(DocumentDatabase database, TimelineCache timelineCache)
        {
            _database = database;
            _timelineCache = timelineCache;
            // The timestamp lives in document metadata; each write sets the stored timestamp
            // advanced with RandomSequence.Next.
            _database.Documents.Configure(DocumentConfiguration.Create<TimelineDocument>()
                .SetDocumentType("Timeline")
                .SetId(t => t.TimelineKey, false)
                .SetComputedTimestamp(t => t.Timestamp, t => RandomSequence.Parse(t).Next().Format())
                .DoNotSerialize(t => t.Timestamp)
                .SetUpdateDocumentMetadata((t, m) => { t.Timestamp = m.Timestamp; return t; }));
            _database.Documents.Configure(DocumentConfiguration.Create<SubscriptionDocument>()
                .SetDocumentType("TimelineSubscription")
                .SetId(s => SubscriptionId(s.SubscriberName, s.TimelinePublishKey), false)
                .SetComputedTimestamp(s => s.Timestamp, t => RandomSequence.Parse(t).Next().Format())
                .DoNotSerialize(s => s.Timestamp)
                .SetUpdateDocumentMetadata((s, m) => { s.Timestamp = m.Timestamp; return s; }));
        }

        public async Task<Timeline> GetTimelineAsync(string timelineKey, CancellationToken cancellationToken)
        {
            using (var connection = await _database.Database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
            {
                // Gives null when no document has that key.
                return ToTimeline((await GetTimelineDocumentAsync(connection, timelineKey, cancellationToken).ConfigureAwait(false)));
            }
        }

        public async Task<Timeline[]> GetTimelinesAsync(CancellationToken cancellationToken)
        {
            using (var connection = await _database.Database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
            {
                // Converting each document calls ChangeLogSchemas.Get, so a single unknown schema
                // name makes the whole call throw.
                return (await _database.Documents.GetAsync<TimelineDocument>(connection, DocumentQuery.All, cancellationToken).ConfigureAwait(false)).Select(ToTimeline).ToArray();
            }
        }

        public async Task<Timeline> AddChangesAsync(Timeline timeline, Change[] changes, SystemEnvironment clientEnvironment, SystemEnvironment serverEnvironment, bool isImport, CancellationToken cancellationToken)
        {
            TimelineDocument document;
            using (var transaction = await _database.Database.StartTransactionAsync(cancellationToken).ConfigureAwait(false))
            {
                // Read through the transaction, so the check below and the writes run in the same
                // transaction.
                var stored = await GetTimelineDocumentAsync(transaction, timeline.TimelineKey, cancellationToken).ConfigureAwait(false);
                // An existing timeline needs the caller's timestamp to equal the stored one, and a
                // null caller timestamp never matches; a new timeline skips the check.
                if (stored != null && stored.Timestamp != timeline.Timestamp?.Format())
                    throw new DBConcurrencyException($"Timeline '{timeline.TimelineKey}' has changed.");

                // Counting starts from the sequence of the stored last change, or 0 for a new
                // timeline or one with no changes yet.
                var sequence = stored?.LastChangeId == null ? 0 : RandomSequence.Parse(stored.LastChangeId).Sequence;
                foreach (var change in changes)
                {
                    // With a stored last sequence of 5, the changes must be 6, 7, 8 in that order;
                    // a gap or repeat throws before the commit, leaving the transaction
                    // uncommitted.
                    if (change.ChangeId.Sequence != ++sequence)
                        throw new InvalidOperationException($"Change '{change.ChangeId}' does not follow the last change of timeline '{timeline.TimelineKey}'.");
                    // Old and new values are written as JSON objects of their tokens;
                    // CreatedUtcTime is stored with Unspecified kind and read back as UTC in
                    // ToChange.
                    await transaction.ExecuteNonQueryAsync(
                        $"insert into TimelineChange(TimelineKey, {ChangeColumns}) values(@TimelineKey, @Sequence, @RandomValue, @ChangeType, @EntityType, @EntityId, @OldValues, @NewValues, @IsUndo, @CreatedUtcTime)",
                        new[]
                        {
                            DbQueryParameter.Create("TimelineKey", timeline.TimelineKey),
                            DbQueryParameter.Create("Sequence", change.ChangeId.Sequence),
                            DbQueryParameter.Create("RandomValue", change.ChangeId.RandomValue),
                            DbQueryParameter.Create("ChangeType", (int)change.ChangeType),
                            DbQueryParameter.Create("EntityType", change.EntityType),
                            DbQueryParameter.Create("EntityId", change.EntityId),
                            DbQueryParameter.Create("OldValues", JsonConvert.SerializeObject(change.OldValues.ToDictionary(kv => kv.Key, kv => kv.Value))),
                            DbQueryParameter.Create("NewValues", JsonConvert.SerializeObject(change.NewValues.ToDictionary(kv => kv.Key, kv => kv.Value))),
                            DbQueryParameter.Create("IsUndo", change.IsUndo ? 1 : 0),
                            DbQueryParameter.Create("CreatedUtcTime", DateTime.SpecifyKind(change.CreatedUtcTime, DateTimeKind.Unspecified))
                        },
                        cancellationToken).ConfigureAwait(false);
                }

                // Built from the caller's timeline, not merged with the stored document, so every
                // passed field overwrites the stored one.
                document = new TimelineDocument
                {
                    TimelineKey = timeline.TimelineKey,
                    PublishKey = timeline.PublishKey,
                    Name = timeline.Name,
                    SchemaName = timeline.Schema.Type.Name,
                    OwnerId = timeline.OwnerId,
                    EnvironmentId = timeline.EnvironmentId,
                    UpdateProtocol = timeline.UpdateProtocol,
                    EntityId = Math.Max(timeline.EntityId, changes.Select(c => c.EntityId).DefaultIfEmpty(stored?.EntityId ?? 0).Max()),
                    LastChangeId = changes.LastOrDefault()?.ChangeId.Format() ?? stored?.LastChangeId,
                    Timestamp = stored?.Timestamp
                };
                // Create for a new timeline, update otherwise; the returned document carries the
                // new timestamp from metadata.
                document = stored == null
                    ? await _database.Documents.CreateAsync(transaction, document, cancellationToken).ConfigureAwait(false)
                    : await _database.Documents.UpdateAsync(transaction, document, cancellationToken).ConfigureAwait(false);
                transaction.Commit();
            }

            var result = ToTimeline(document);
            // Runs only after the commit succeeded, so the cache is not given a timeline whose
            // transaction failed.
            _timelineCache.Update(result);
            return result;
        }

        public async Task<TimelineChanges> GetChangesAsync(string timelineKey, int fromSequence, int toSequence, int maxCount, CancellationToken cancellationToken)
        {
            using (var connection = await _database.Database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
            {
                // Sequences are consecutive, so the count limit is a limit on the range.
                var lastSequence = (int)Math.Min(toSequence, (long)fromSequence + maxCount - 1);
                // From 5 with maxCount 100 and toSequence 1000 the last sequence is 104; the long
                // cast keeps fromSequence + maxCount from overflowing int.
                var changes = connection.EnumerateValues(
                        $"select {ChangeColumns} from TimelineChange where TimelineKey = @TimelineKey and Sequence >= @FromSequence and Sequence <= @ToSequence order by Sequence",
                        DbQueryParameter.Create("TimelineKey", timelineKey),
                        DbQueryParameter.Create("FromSequence", fromSequence),
                        DbQueryParameter.Create("ToSequence", lastSequence))
                    .Select(ToChange)
                    .ToArray();
                // The timeline is read after the rows and is null when no document has the key.
                return new TimelineChanges(ToTimeline(await GetTimelineDocumentAsync(connection, timelineKey, cancellationToken).ConfigureAwait(false)), changes);
            }
        }

        public async Task<TimelineChanges> GetChangesAsync(string timelineKey, RandomSequence[] changeIds, CancellationToken cancellationToken)
        {
            using (var connection = await _database.Database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
            {
                // Null ids are dropped and duplicates removed, then the ids are numbered and
                // grouped into batches of SqlSettings.ParameterBatchSize, one query per batch.
                // With a batch size of 100, 250 ids give three queries.
                var changes = changeIds.Where(id => id != null).Distinct()
                    .Select((id, i) => (id, i)).GroupBy(x => x.i / SqlSettings.ParameterBatchSize)
                    .SelectMany(batch => connection.EnumerateValues(
                        $"select {ChangeColumns} from TimelineChange where TimelineKey = @TimelineKey and Sequence in ({string.Join(", ", batch.Select(x => "@Sequence" + x.i))}) order by Sequence",
                        batch.Select(x => DbQueryParameter.Create("Sequence" + x.i, x.id.Sequence)).Append(DbQueryParameter.Create("TimelineKey", timelineKey)).ToArray()))
                    .Select(ToChange)
                    .Where(c => changeIds.Contains(c.ChangeId))
                    .OrderBy(c => c.ChangeId.Sequence)
                    .ToArray();
                return new TimelineChanges(ToTimeline(await GetTimelineDocumentAsync(connection, timelineKey, cancellationToken).ConfigureAwait(false)), changes);
            }
        }

        /// <summary>
        /// A source id is the "sourceId" field of the entity's last change.
        /// </summary>
        public async Task<IDictionary<int, string>> GetEntitySourceIdsAsync(string timelineKey, string entityType, int[] entityIds, CancellationToken cancellationToken)
        {
            // Rows come in sequence order and each one overwrites the entry for its entity, so the
            // entity's last change decides the source id.
            var sourceIds = new Dictionary<int, string>();
            using (var connection = await _database.Database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
            {
                // Batched like the id lookup above, to bound the parameters per query.
                foreach (var batch in entityIds.Select((id, i) => (id, i)).GroupBy(x => x.i / SqlSettings.ParameterBatchSize))
                {
                    var rows = connection.EnumerateValues(
                        $"select EntityId, NewValues from TimelineChange where TimelineKey = @TimelineKey and EntityType = @EntityType and EntityId in ({string.Join(", ", batch.Select(x => "@EntityId" + x.i))}) order by Sequence",
                        batch.Select(x => DbQueryParameter.Create("EntityId" + x.i, x.id))
                            .Append(DbQueryParameter.Create("TimelineKey", timelineKey))
                            .Append(DbQueryParameter.Create("EntityType", entityType)).ToArray());
                    foreach (var row in rows)
                    {
                        // A change without a sourceId stores null, replacing any id from an
                        // earlier change of the same entity.
                        sourceIds[row[0].AsInt32()] = JObject.Parse(row[1].AsString())["sourceId"]?.ToObject<string>();
                    }
                }
            }
            // Entities whose last change had no sourceId are dropped here, and ids without rows
            // never got an entry.
            return sourceIds.Where(kv => kv.Value != null).ToDictionary(kv => kv.Key, kv => kv.Value);
        }

        public async Task<TimelineSubscription[]> GetSubscriptionsAsync(string subscriberName, CancellationToken cancellationToken)
        {
            using (var connection = await _database.Database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
            {
                // Loads every subscription document and filters by subscriber in memory.
                return (await _database.Documents.GetAsync<SubscriptionDocument>(connection, DocumentQuery.All, cancellationToken).ConfigureAwait(false))
                    .Where(s => s.SubscriberName == subscriberName)
                    .Select(ToSubscription)
                    .ToArray();
            }
        }

        public async Task<TimelineSubscription> GetSubscriptionAsync(string subscriberName, string timelinePublishKey, CancellationToken cancellationToken)
        {
            using (var connection = await _database.Database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
            {
                // Looks up the single composite id, giving null when no subscription exists.
                return (await _database.Documents.GetAsync<SubscriptionDocument>(connection, DocumentQuery.All.WithIds(SubscriptionId(subscriberName, timelinePublishKey)), cancellationToken).ConfigureAwait(false))
                    .Select(ToSubscription)
                    .SingleOrDefault();
            }
        }

        public async Task<TimelineSubscription> SaveSubscriptionAsync(TimelineSubscription subscription, CancellationToken cancellationToken)
        {
            // A null timestamp selects the create path below; otherwise the caller's formatted
            // timestamp is passed along for the update.
            var document = new SubscriptionDocument
            {
                SubscriberName = subscription.SubscriberName,
                TimelinePublishKey = subscription.TimelinePublishKey,
                Position = subscription.Position?.Format(),
                Timestamp = subscription.Timestamp?.Format()
            };
            using (var connection = await _database.Database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
            {
                return ToSubscription(subscription.Timestamp == null
                    ? await _database.Documents.CreateAsync(connection, document, cancellationToken).ConfigureAwait(false)
                    : await _database.Documents.UpdateAsync(connection, document, cancellationToken).ConfigureAwait(false));
            }
        }

        public async Task DeleteSubscriptionAsync(string subscriberName, string timelinePublishKey, CancellationToken cancellationToken)
        {
            using (var connection = await _database.Database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
            {
                // Deletes by the same composite id used to store the subscription.
                await _database.Documents.DeleteAsync<SubscriptionDocument>(connection, DocumentQuery.All.WithIds(SubscriptionId(subscriberName, timelinePublishKey)), cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Takes a connection or a transaction, so AddChangesAsync can read inside its own
        /// transaction.
        /// </summary>
        private async Task<TimelineDocument> GetTimelineDocumentAsync(IDatabaseQueryable queryable, string timelineKey, CancellationToken cancellationToken)
        {
            return (await _database.Documents.GetAsync<TimelineDocument>(queryable, DocumentQuery.All.WithIds(timelineKey), cancellationToken).ConfigureAwait(false)).SingleOrDefault();
        }

        /// <summary>
        /// Subscriber "a" with publish key "b" gives the id "a/b".
        /// </summary>
        private static string SubscriptionId(string subscriberName, string timelinePublishKey) => subscriberName + "/" + timelinePublishKey;

        /// <summary>
        /// Row indexes follow ChangeColumns; Sequence and RandomValue together rebuild the change
        /// id.
        /// </summary>
        private static Change ToChange(object[] row)
        {
            return new Change(
                new RandomSequence(row[0].AsInt32(), row[1].AsInt32()),
                (ChangeType)row[2].AsInt32(),
                row[3].AsString(),
                row[4].AsInt32(),
                ToValues(row[5].AsString()),
                ToValues(row[6].AsString()),
                row[7].AsInt32() != 0,
                row[8].AsUtcDateTime());
        }

        private static EntityValues ToValues(string json)
        {
            // DateParseHandling.None keeps date-like strings as strings, so values read back are
            // the same tokens that were written instead of date tokens.
            var values = JsonConvert.DeserializeObject<JObject>(json, new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });
            return new EntityValues(values.Properties().Select(p => new KeyValuePair<string, object>(p.Name, p.Value)));
        }

        private static Timeline ToTimeline(TimelineDocument document)
        {
            // A null document gives null; an unknown SchemaName makes ChangeLogSchemas.Get throw
            // ArgumentOutOfRangeException.
            return document == null ? null : new Timeline
            {
                TimelineKey = document.TimelineKey,
                PublishKey = document.PublishKey,
                Name = document.Name,
                Schema = ChangeLogSchemas.Get(document.SchemaName),
                OwnerId = document.OwnerId,
                EnvironmentId = document.EnvironmentId,
                UpdateProtocol = document.UpdateProtocol,
                EntityId = document.EntityId,
                LastChangeId = document.LastChangeId == null ? null : RandomSequence.Parse(document.LastChangeId),
                Timestamp = RandomSequence.Parse(document.Timestamp)
            };
        }

        private static TimelineSubscription ToSubscription(SubscriptionDocument document)
        {
            return new TimelineSubscription
            {
                SubscriberName = document.SubscriberName,
                TimelinePublishKey = document.TimelinePublishKey,
                Position = document.Position == null ? null : RandomSequence.Parse(document.Position),
                Timestamp = RandomSequence.Parse(document.Timestamp)
            };
        }

        /// <summary>
        /// Serialized body of a timeline document; Timestamp is filled from metadata and is not
        /// serialized.
        /// </summary>
        private class TimelineDocument
        {
            public string TimelineKey { get; set; }
            public string PublishKey { get; set; }
            public string Name { get; set; }
            /// <summary>
            /// Name of the schema, turned back into a ChangeLogSchema by ToTimeline.
            /// </summary>
            public string SchemaName { get; set; }
            public int OwnerId { get; set; }
            public string EnvironmentId { get; set; }
            public TimelineUpdateProtocol UpdateProtocol { get; set; }
            public int EntityId { get; set; }
            /// <summary>
            /// Formatted RandomSequence of the last change; null until the timeline has one.
            /// </summary>
            public string LastChangeId { get; set; }
            public string Timestamp { get; set; }
        }

        /// <summary>
        /// Serialized body of a subscription document; Timestamp is filled from metadata and is not
        /// serialized.
        /// </summary>
        private class SubscriptionDocument
        {
            public string SubscriberName { get; set; }
            public string TimelinePublishKey { get; set; }
            /// <summary>
            /// Formatted change id of the subscriber's position, or null when unset.
            /// </summary>
            public string Position { get; set; }
            public string Timestamp { get; set; }
        }
    }
}
