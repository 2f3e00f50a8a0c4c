/*
 * Stores teams as "Team" documents in the core document database and converts them to and from
 * Team values. The constructor maps the team id and timestamp to document metadata, so each read,
 * create and update returns a team with its stored id and timestamp. SaveAsync and DeleteAsync
 * each open their own connection. Only after the connection is closed do they announce the result
 * through the TeamSaved observer, so a save or delete that throws announces nothing.
 */
using System;
using System.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using ManicTime.Storage;
using Shared.Storage.DocumentDb;

namespace Shared.Storage.Teams
{
    /// <summary>
    /// Teams are documents of the core database. Every save and delete is announced as TeamSaved.
    /// </summary>
    public class TeamDatabase
    {
        private readonly DocumentDatabase _database;
        /// <summary>
        /// Gets one TeamSaved for each save or delete that succeeds.
        /// </summary>
        private readonly IObserver<TeamSaved> _teamSaved;

        public TeamDatabase(DocumentDatabase database, IObserver<TeamSaved> teamSaved)
        {
            _database = database;
            _teamSaved = teamSaved;
            // The id is TeamId as text. Each write stores the next timestamp, computed as
            // Parse(current).Next().Format(). Timestamp is kept out of the document body.
            _database.Documents.Configure(DocumentConfiguration.Create<TeamDocument>()
                .SetDocumentType("Team")
                .SetId(t => t.TeamId.ToString(), true)
                .SetComputedTimestamp(t => t.Timestamp, t => RandomSequence.Parse(t).Next().Format())
                .DoNotSerialize(t => t.Timestamp)
                .SetUpdateDocumentMetadata((t, m) =>
                {
                    // TeamId and Timestamp are taken from the metadata, because the body carries
                    // no timestamp and the id is authoritative.
                    t.TeamId = int.Parse(m.Id);
                    t.Timestamp = m.Timestamp;
                    return t;
                }));
        }

        public async Task<Team[]> GetAllAsync(CancellationToken cancellationToken)
        {
            using (var connection = await _database.Database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
            {
                // DocumentQuery.All reads every team document; an empty store gives an empty
                // array.
                return (await _database.Documents.GetAsync<TeamDocument>(connection, DocumentQuery.All, cancellationToken).ConfigureAwait(false)).Select(ToTeam).ToArray();
            }
        }

        /// <summary>
        /// Creates a new team (no timestamp yet) or updates one whose timestamp is the stored one.
        /// </summary>
        public async Task<Team> SaveAsync(Team team, CancellationToken cancellationToken)
        {
            // UpdatedUtcTime is always set to the current time, whatever the passed team holds. A
            // team without a timestamp keeps a null one here.
            var document = new TeamDocument
            {
                TeamId = team.TeamId,
                Name = team.Name,
                Members = team.Members.Select(m => new TeamMemberDocument { UserId = m.UserId, DeviceName = m.DeviceName }).ToArray(),
                UpdatedUtcTime = DateTime.UtcNow,
                Timestamp = team.Timestamp?.Format()
            };
            Team saved;
            using (var connection = await _database.Database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
            {
                // The document returned by the store is converted, not the one sent, so saved
                // carries the id and timestamp the store assigned.
                saved = ToTeam(team.Timestamp == null
                    ? await _database.Documents.CreateAsync(connection, document, cancellationToken).ConfigureAwait(false)
                    : await _database.Documents.UpdateAsync(connection, document, cancellationToken).ConfigureAwait(false));
            }
            // Reached only when the write succeeded and the connection is disposed.
            _teamSaved.OnNext(new TeamSaved(saved.TeamId, saved));
            return saved;
        }

        public async Task DeleteAsync(Team team, CancellationToken cancellationToken)
        {
            using (var connection = await _database.Database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
            {
                // Deletes only the document with this id and this timestamp. Any count other than
                // one, such as zero when the stored timestamp no longer matches, throws
                // DBConcurrencyException and nothing is announced.
                if (await _database.Documents.DeleteAsync<TeamDocument>(connection, DocumentQuery.All.WithIds(team.TeamId.ToString()).WithTimestamp(team.Timestamp.Format()), cancellationToken).ConfigureAwait(false) != 1)
                    throw new System.Data.DBConcurrencyException($"Team '{team.TeamId}' not deleted.");
            }
            _teamSaved.OnNext(new TeamSaved(team.TeamId, null));
        }

        private static Team ToTeam(TeamDocument document)
        {
            // Members map back one for one; the stored timestamp text is parsed back into a
            // RandomSequence.
            return Team.CreateFromValues(document.TeamId, document.Name, document.Members.Select(m => new TeamMember(m.UserId, m.DeviceName)), RandomSequence.Parse(document.Timestamp), document.UpdatedUtcTime);
        }

        /// <summary>
        /// Shape of the stored document body; its Timestamp is filled from metadata, not read from
        /// the body.
        /// </summary>
        private class TeamDocument
        {
            public int TeamId { get; set; }
            public string Name { get; set; }
            public TeamMemberDocument[] Members { get; set; }
            public DateTime UpdatedUtcTime { get; set; }
            public string Timestamp { get; set; }
        }

        private class TeamMemberDocument
        {
            public int UserId { get; set; }
            public string DeviceName { get; set; }
        }
    }
}
