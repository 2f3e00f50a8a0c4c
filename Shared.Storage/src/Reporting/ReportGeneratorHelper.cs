/*
 * Turns a batch of change-log entries into one report update. CreateReportChanges folds the
 * entries into four buckets (create, update, delete and phantom delete) keyed by entity type and
 * id. CreateEntityCacheAsync then builds current and before-update caches of folders, groups and
 * group lists from those buckets, loading referenced entities from the report database.
 * CreateGroupListCalculatedFieldsUpdatesAsync recomputes stored group lists whose member groups
 * were renamed, changing the shared cache in place. CreateUpdate reads the buckets, the cache and
 * those updates to fill a ReportUpdate. Each later step takes the earlier results as arguments.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Tags.Labels;
using ManicTime.Storage;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Schema;

namespace Shared.Storage.Reporting
{
	/// <summary>
	/// Stateless static helpers; all data flows through parameters and return values.
	/// </summary>
	internal class ReportGeneratorHelper
	{
		/// <summary>
		/// Folds entries in order so each entity id ends in at most one bucket per type. Create
		/// then Update leaves one create with the final values. Update then Update merges into one
		/// update. Create then Delete moves the id to the phantom bucket. Update then Delete
		/// becomes a delete built from the update. For example, Create 5, Update 5, Delete 5 leaves
		/// only a phantom delete for 5. A second Create, phantom delete or delete for the same id
		/// throws from Dictionary.Add.
		/// </summary>
		public static ReportChanges CreateReportChanges(IEnumerable<Change> entries)
		{
			using(Profiler.Task("CreateReportChanges"))
			{
				// CreateByEntityTypeAndId[entityType][entityId]
				var createByEntityTypeAndId = new Dictionary<string, Dictionary<int, ReportChange>>();

				// UpdateByEntityTypeAndId[entityType][entityId]
				var updateByEntityTypeAndId = new Dictionary<string, Dictionary<int, ReportChange>>();

				// DeleteByEntityTypeAndId[entityType][entityId]
				var deleteByEntityTypeAndId = new Dictionary<string, Dictionary<int, ReportChange>>();

				// PhantomDeleteByEntityTypeAndId[entityType][entityId]
				var phantomDeleteByEntityTypeAndId = new Dictionary<string, Dictionary<int, ReportChange>>();

				// Order matters: a Delete only finds the create or update that came before it in
				// the sequence.
				foreach(var change in entries)
				{
					switch(change.ChangeType)
					{
						case ChangeType.Create:
							createByEntityTypeAndId
								.GetOrAdd(change.EntityType, _ => new Dictionary<int, ReportChange>())
								.Add(change.EntityId, new ReportChange(change));
							break;

						case ChangeType.Update:
						{
							// An update of an entity created in this same batch must not produce a
							// separate update row.
							var create = createByEntityTypeAndId.GetValueOrDefault(change.EntityType)?.GetValueOrDefault(change.EntityId);

							if(create != null)
							{
								// Replaces the create with a fresh Create carrying the update's
								// change id and new values, so it reads as one create of the final
								// state.
								createByEntityTypeAndId[change.EntityType][change.EntityId] = new ReportChange(
									Change.CreateNew(
										change.ChangeId,
										change.EntityType,
										change.EntityId,
										change.NewValues));
							}
							else
							{
								// No create in this batch, so the update is merged with any
								// earlier update of the same entity.
								var update = updateByEntityTypeAndId.GetValueOrDefault(change.EntityType)?.GetValueOrDefault(change.EntityId);

								if(update != null)
								{
									// ReportChange.Update returns the merged change, which
									// replaces the stored one.
									updateByEntityTypeAndId[change.EntityType][change.EntityId] = update.Update(change);
								}
								else
								{
									// The indexer is used rather than Add; here the id is known to
									// be absent.
									updateByEntityTypeAndId
										.GetOrAdd(change.EntityType, _ => new Dictionary<int, ReportChange>())
										[change.EntityId] = new ReportChange(change);
								}
							}
						}
						break;

						case ChangeType.Delete:
						{
							// Remove returns true only when this batch created the entity; with no
							// dictionary for the type, the null-conditional gives null and ??
							// turns it into false.
							var createsByEntityId = createByEntityTypeAndId.GetValueOrDefault(change.EntityType);

							if(createsByEntityId?.Remove(change.EntityId) ?? false)
							{
								// Created and deleted within the same batch: kept apart so
								// CreateUpdate never writes the entity, while the caches can still
								// read it.
								phantomDeleteByEntityTypeAndId
									.GetOrAdd(change.EntityType, _ => new Dictionary<int, ReportChange>())
									.Add(change.EntityId, new ReportChange(change));
							}
							else
							{
								var deletesByEntityId = deleteByEntityTypeAndId.GetOrAdd(
									change.EntityType,
									_ => new Dictionary<int, ReportChange>());

								// An entity updated earlier in the batch is deleted; the pending
								// update is dropped and its recorded old state is carried into the
								// delete.
								var update = updateByEntityTypeAndId.GetValueOrDefault(change.EntityType)?.GetValueOrDefault(change.EntityId);

								if(update != null)
								{
									updateByEntityTypeAndId[change.EntityType].Remove(change.EntityId);
									// ApplyOldState takes the delete's change id, so the delete is
									// stamped with the latest change in the batch.
									deletesByEntityId.Add(change.EntityId, update.ApplyOldState(change.ChangeId));
								}
								else
								{
									deletesByEntityId.Add(change.EntityId, new ReportChange(change));
								}
							}
						}
						break;

						default:
							// Any ChangeType other than the three handled aborts the whole batch.
							throw new ArgumentOutOfRangeException(nameof(entries), change.ChangeType, "Invalid change type");
					}
				}

				return new ReportChanges(
					createByEntityTypeAndId,
					updateByEntityTypeAndId,
					deleteByEntityTypeAndId,
					phantomDeleteByEntityTypeAndId);
			}
		}

		/// <summary>
		/// Builds the cache in a fixed order of folders, then groups, then group lists. Group types
		/// need folder keys, and group list keys and names need groups. Each stage fills the
		/// current cache from NewState and the before-update cache from OldState. Referenced ids
		/// missing from the batch are loaded from the database, and an id the database does not
		/// return throws InvalidOperationException. Source ids are added last.
		/// </summary>
		public static async Task<EntityCache> CreateEntityCacheAsync(
			ITimelineService timelineService,
			IEntityReportDatabase entityReportDatabase,
			Timeline timeline,
			ReportChanges reportChanges,
			ReportGroupType[] validReportGroupTypes,
			CancellationToken cancellationToken)
		{
			using(Profiler.Task("CreateEntityCache"))
			{
				cancellationToken.ThrowIfCancellationRequested();

				var folderCacheBeforeUpdate = new Dictionary<int, ReportFolder>();
				var folderCache = new Dictionary<int, ReportFolder>();
				var groupCacheBeforeUpdate = new Dictionary<int, ReportGroup>();
				var groupCache = new Dictionary<int, ReportGroup>();
				var groupListCacheBeforeUpdate = new Dictionary<int, ReportGroupList>();
				var groupListCache = new Dictionary<int, ReportGroupList>();

				// Concatenates the create, update and delete changes of one entity type. Phantom
				// deletes are added only when returnPhantomDeletes is true, which the
				// current-state caches use and the before-update caches do not.
				Func<string, bool, IEnumerable<ReportChange>> getChanges = (entityType, returnPhantomDeletes) =>
				{
					var inserts = reportChanges.CreateByEntityTypeAndId.GetValueOrDefault(entityType)?.Values
						?? Enumerable.Empty<ReportChange>();

					var updates = reportChanges.UpdateByEntityTypeAndId.GetValueOrDefault(entityType)?.Values
						?? Enumerable.Empty<ReportChange>();

					var deletes = reportChanges.DeleteByEntityTypeAndId.GetValueOrDefault(entityType)?.Values
						?? Enumerable.Empty<ReportChange>();

					var phantomDeletes = returnPhantomDeletes
						? reportChanges.PhantomDeleteByEntityTypeAndId.GetValueOrDefault(entityType)?.Values
						: null;

					return inserts.Concat(updates).Concat(deletes).Concat(phantomDeletes ?? Enumerable.Empty<ReportChange>());
				};

				// Load all non-deleted folders, groups and group lists (create and update)
				// and all folders and groups and group lists that are being deleted.
				using(Profiler.Task("FolderCache"))
				{
					// Current folders, phantom deletes included, so a group created and deleted in
					// this batch can still resolve its folder.
					getChanges(EntityTypes.Folder, true)
						.Select(c => CreateReportFolder(c.EntityId, c.LastChangeId, c.NewState))
						.Each(f => folderCache.Add(f.FolderId, f));

					// Before-update folders come only from changes that carry an old state;
					// creates are skipped by the null check.
					getChanges(EntityTypes.Folder, false)
						.Where(c => c.OldState != null)
						.Select(c => CreateReportFolder(c.EntityId, c.LastChangeId, c.OldState))
						.Each(f => folderCacheBeforeUpdate.Add(f.FolderId, f));

					// A group may point at a folder not touched in this batch, through either its
					// old or its new folderId; those folders must be loaded before group types can
					// be resolved.
					var unknownFolderIds = getChanges(EntityTypes.Group, true)
						.SelectMany(a => new[]
						{
							a.OldState.GetValueOrDefault<int?>("folderId"),
							a.NewState.GetValueOrDefault<int?>("folderId")
						})
						.Where(id => id.HasValue)
						.Select(id => id.Value)
						.Where(id => !folderCache.ContainsKey(id))
						.ToArray();

					if(unknownFolderIds.Any())
					{
						// Only ids the database returns are added; any id it does not return is
						// reported by name below.
						var unknownFolders = await entityReportDatabase.GetFoldersAsync(timeline.PublishKey, unknownFolderIds, cancellationToken).ConfigureAwait(false);
						var missingFolders = unknownFolderIds.Except(unknownFolders.Select(f => f.FolderId)).ToArray();

						if(missingFolders.Any())
						{
							throw new InvalidOperationException($"Unknown folders: {string.Join(", ", missingFolders)}");
						}

						unknownFolders.Each(f => folderCache.Add(f.FolderId, f));
					}
				}

				// Binds the timeline and the allowed types once; each caller supplies how folder
				// ids resolve for old or new state.
				Func<EntityValues, Func<int, ReportFolder>, ReportGroupType> getGroupType =
					(values, getFolder) => GetReportGroupType(timeline, values, getFolder, validReportGroupTypes);

				using(Profiler.Task("GroupCache"))
				{
					// folderCache[id] cannot miss here because every folderId named by a group
					// change was loaded just above.
					getChanges(EntityTypes.Group, true)
						.Select(c => CreateReportGroup(
							c.EntityId,
							c.LastChangeId,
							getGroupType(c.NewState, id => folderCache[id]),
							c.NewState))
						.Each(g => groupCache.Add(g.GroupId, g));

					// Old states look up the folder's old version first, so the old group type is
					// derived from the folder key as it was before the batch.
					getChanges(EntityTypes.Group, false)
						.Where(c => c.OldState != null)
						.Select(c => CreateReportGroup(
							c.EntityId,
							c.LastChangeId,
							getGroupType(
								c.OldState,
								id => folderCacheBeforeUpdate.GetValueOrDefault(id) ?? folderCache[id]),
							c.OldState))
						.Each(g => groupCacheBeforeUpdate.Add(g.GroupId, g));

					// Groups referenced by activities (old and new groupId) and by group lists
					// (old and new groupIds, phantom deletes included) must be in groupCache
					// before group lists are built. Distinct keeps the same id from being
					// requested twice.
					var unknownGroupIds = getChanges(EntityTypes.Activity, false)
						.SelectMany(a => new[]
						{
							a.OldState.GetValueOrDefault<int?>("groupId"),
							a.NewState.GetValueOrDefault<int?>("groupId")
						})
						.Where(id => id.HasValue)
						.Select(id => id.Value)
						.Concat(getChanges(EntityTypes.GroupList, true)
							.SelectMany(a =>
								(a.OldState.GetArrayOrDefault<int>("groupIds") ?? Enumerable.Empty<int>())
								.Concat(a.NewState.GetArrayOrDefault<int>("groupIds") ?? Enumerable.Empty<int>())))
						.Where(id => !groupCache.ContainsKey(id))
						.Distinct()
						.ToArray();

					// Throws if the database lacks any of these ids.
					await FillGroupCacheWithGroupsAsync(
						entityReportDatabase,
						timeline.PublishKey,
						unknownGroupIds,
						groupCache,
						cancellationToken).ConfigureAwait(false);
				}

				using(Profiler.Task("GroupListCache"))
				{
					// Group list key, name and billable flag are computed from member groups, so
					// each member must already be in groupCache.
					getChanges(EntityTypes.GroupList, true)
						.Select(c => CreateReportGroupList(
							c.EntityId,
							c.LastChangeId,
							getGroupType(c.NewState, id => folderCache[id]),
							c.NewState,
							id => groupCache[id]))
						.Each(gl => groupListCache.Add(gl.GroupListId, gl));

					// Old states resolve folders and groups through their before-update versions
					// first, so the old key and name are those of the lists before the batch.
					getChanges(EntityTypes.GroupList, false)
						.Where(c => c.OldState != null)
						.Select(c => CreateReportGroupList(
							c.EntityId,
							c.LastChangeId,
							getGroupType(
								c.OldState,
								id => folderCacheBeforeUpdate.GetValueOrDefault(id) ?? folderCache[id]),
							c.OldState,
							id => groupCacheBeforeUpdate.GetValueOrDefault(id) ?? groupCache[id]))
						.Each(gl => groupListCacheBeforeUpdate.Add(gl.GroupListId, gl));

					// Group lists named by activities but not changed in this batch are loaded
					// from the database; unlike the group stage, no group lookup is needed for
					// them.
					var unknownGroupListIds = getChanges(EntityTypes.Activity, false)
						.SelectMany(a => new[]
						{
							a.OldState.GetValueOrDefault<int?>("groupListId"),
							a.NewState.GetValueOrDefault<int?>("groupListId")
						})
						.Where(id => id.HasValue)
						.Select(id => id.Value)
						.Where(id => !groupListCache.ContainsKey(id))
						.Distinct()
						.ToArray();

					if(unknownGroupListIds.Any())
					{
						var unknownGroupLists = await entityReportDatabase.GetGroupListsAsync(timeline.PublishKey, unknownGroupListIds, cancellationToken).ConfigureAwait(false);
						var missingGroupLists = unknownGroupListIds.Except(unknownGroupLists.Select(gl => gl.GroupListId)).ToArray();

						if(missingGroupLists.Any())
						{
							throw new InvalidOperationException($"Unknown group lists: {string.Join(", ", missingGroupLists)}");
						}

						unknownGroupLists.Each(gl => groupListCache.Add(gl.GroupListId, gl));
					}

					// Source ids are looked up only for entities that lack them, after every cache
					// has been filled.
					await FillEntitySourceIdsAsync(timelineService, timeline, folderCache, groupCache, groupListCache, cancellationToken).ConfigureAwait(false);

					return new EntityCache(
						folderCacheBeforeUpdate,
						folderCache,
						groupCacheBeforeUpdate,
						groupCache,
						groupListCacheBeforeUpdate,
						groupListCache);
				}
			}
		}

		/// <summary>
		/// Only Tag-schema timelines are handled. Updated groups whose key or name changed are
		/// collected, and the stored group lists containing them are loaded. Each list's key and
		/// name are recomputed from the current groups. Lists that differ are changed in the shared
		/// cache and reported with their old key. For example, a list of groups with keys "a" and
		/// "b" has key "a, b"; if group "b" becomes "c", the list gets "a, c" and "a, b" is
		/// returned as its old key.
		/// </summary>
		public static async Task<ReportGroupListCalculatedFieldsUpdate[]> CreateGroupListCalculatedFieldsUpdatesAsync(
			IEntityReportDatabase _database,
			Timeline timeline,
			ReportChanges reportChanges,
			EntityCache entityCache,
			CancellationToken cancellationToken)
		{
			using(Profiler.Task("CreateGroupListCalculatedFieldsUpdates"))
			{
				cancellationToken.ThrowIfCancellationRequested();

				// Any other schema returns no updates at all.
				if(timeline.Schema.Type.Name != ChangeLogSchemas.Tag.Type.Name)
				{
					return new ReportGroupListCalculatedFieldsUpdate[0];
				}

				// Only updates can rename a group; created and deleted groups are not examined.
				// The result is null when the batch has no group updates.
				var groupIds = reportChanges.UpdateByEntityTypeAndId.GetValueOrDefault(EntityTypes.Group)
					?.Select(g => new
					{
						OldCode = g.Value.OldState.GetValueOrDefault<string>("key"),
						NewCode = g.Value.NewState.GetValueOrDefault<string>("key"),
						OldName = g.Value.OldState.GetValueOrDefault<string>("name"),
						NewName = g.Value.NewState.GetValueOrDefault<string>("name"),
						g.Value
					})
					.Where(x => x.OldCode != x.NewCode || x.OldName != x.NewName)
					.Select(g => g.Value.EntityId)
					.ToArray();

				if(groupIds == null || !groupIds.Any())
				{
					return new ReportGroupListCalculatedFieldsUpdate[0];
				}

				var groupLists = await _database.GetGroupListsContainingGroupIdsAsync(timeline.PublishKey, groupIds, cancellationToken);

				// Lists can contain groups not touched in this batch; those are loaded so the
				// recomputation below can look up every member.
				var unknownGroupIds = groupLists.SelectMany(gl => gl.GroupIds).Where(id => !entityCache.GroupCache.ContainsKey(id)).ToArray();

				await FillGroupCacheWithGroupsAsync(
					_database,
					timeline.PublishKey,
					unknownGroupIds,
					entityCache.GroupCache,
					cancellationToken).ConfigureAwait(false);

				var oldKeysByGroupListId = new Dictionary<int, string>();
				foreach(var groupList in groupLists)
				{
					// A list already in the cache holds this batch's state and is preferred;
					// otherwise the stored list is added so CreateUpdate can find it by id.
					if(!entityCache.GroupListCache.TryGetValue(groupList.GroupListId, out var existingGroupList))
					{
						existingGroupList = groupList;
						entityCache.GroupListCache.Add(groupList.GroupListId, groupList);
					}

					// Both values are rebuilt from the current cache, so they reflect the groups'
					// new keys and names.
					var updatedKey = CreateKey(id => entityCache.GroupCache[id], existingGroupList.GroupIds);
					var updatedName = CreateName(id => entityCache.GroupCache[id], existingGroupList.GroupIds);

					if (existingGroupList.Key != updatedKey || existingGroupList.Name != updatedName)
					{
						// The key is recorded before it is overwritten; Add throws if one list id
						// comes back twice.
						oldKeysByGroupListId.Add(groupList.GroupListId, existingGroupList.Key);
						existingGroupList.Key = updatedKey;
						existingGroupList.Name = updatedName;
						// KeyHash is recomputed so it matches the new key.
						existingGroupList.KeyHash = ReportHelper.CreateKeyHash(updatedKey);
					}
				}

				return oldKeysByGroupListId
					.Select(kv => new ReportGroupListCalculatedFieldsUpdate(kv.Key, kv.Value))
					.ToArray();
			}
		}

		/// <summary>
		/// Maps the buckets onto a ReportUpdate. Creates and updates take their full entities from
		/// the cache, and deletes carry ids only. Phantom deletes appear in no field, so entities
		/// created and deleted in one batch never reach the report. Group lists recomputed by the
		/// calculated-fields step are appended to UpdateGroupLists. A missing bucket gives an empty
		/// array.
		/// </summary>
		public static ReportUpdate CreateUpdate(
			Report report,
			ReportTimeline reportTimeline,
			Timeline timeline,
			ReportChanges reportChanges,
			EntityCache entityCache,
			ReportGroupListCalculatedFieldsUpdate[] groupListCalculatedFieldsUpdates,
			RandomSequence lastChangeId,
			ReportGroupType[] validReportGroupTypes)
		{
			var reportUpdate = new ReportUpdate
			{
				SubscriptionKey = report.SubscriptionKey,
				TimelineKey = report.TimelineKey,
				TimelinePublishKey = report.TimelinePublishKey,
				Timestamp = report.Timestamp,
				NewSubscriptionPosition = lastChangeId,
				EntityCache = entityCache,
				ExistingTimeline = reportTimeline,
				CreateFolders = reportChanges.CreateByEntityTypeAndId.GetValueOrDefault(EntityTypes.Folder)
					?.Values.Select(v => entityCache.FolderCache[v.EntityId]).ToArray() ?? new ReportFolder[0],
				UpdateFolders = reportChanges.UpdateByEntityTypeAndId.GetValueOrDefault(EntityTypes.Folder)
					?.Values.Select(v => entityCache.FolderCache[v.EntityId]).ToArray() ?? new ReportFolder[0],
				DeleteFolderIds = reportChanges.DeleteByEntityTypeAndId.GetValueOrDefault(EntityTypes.Folder)
					?.Values.Select(v => v.EntityId).ToArray() ?? new int[0],
				CreateGroups = reportChanges.CreateByEntityTypeAndId.GetValueOrDefault(EntityTypes.Group)
					?.Values.Select(v => entityCache.GroupCache[v.EntityId]).ToArray() ?? new ReportGroup[0],
				UpdateGroups = reportChanges.UpdateByEntityTypeAndId.GetValueOrDefault(EntityTypes.Group)
					?.Values.Select(v => entityCache.GroupCache[v.EntityId]).ToArray() ?? new ReportGroup[0],
				DeleteGroupIds = reportChanges.DeleteByEntityTypeAndId.GetValueOrDefault(EntityTypes.Group)
					?.Values.Select(v => v.EntityId).ToArray() ?? new int[0],
				CreateGroupLists = reportChanges.CreateByEntityTypeAndId.GetValueOrDefault(EntityTypes.GroupList)
					?.Values.Select(v => entityCache.GroupListCache[v.EntityId]).ToArray() ?? new ReportGroupList[0],
				UpdateGroupLists = (reportChanges.UpdateByEntityTypeAndId.GetValueOrDefault(EntityTypes.GroupList)
						?.Values.Select(v => entityCache.GroupListCache[v.EntityId]) ?? new ReportGroupList[0])
					.Concat(groupListCalculatedFieldsUpdates.Select(u => entityCache.GroupListCache[u.GroupListId])).ToArray(),
				DeleteGroupListIds = reportChanges.DeleteByEntityTypeAndId.GetValueOrDefault(EntityTypes.GroupList)
					?.Values.Select(v => v.EntityId).ToArray() ?? new int[0]
			};

			// With no stored timeline a new one is created. Otherwise UpdateTimeline may be null,
			// when nothing about the timeline changed.
			if(reportTimeline == null)
			{
				reportUpdate.CreateTimeline = CreateTimeline(null, timeline);
			}
			else
			{
				reportUpdate.UpdateTimeline = CreateTimeline(reportTimeline, timeline);
			}

			return reportUpdate;
		}

		/// <summary>
		/// Loads the given groups into groupCache and throws listing any id the database does not
		/// return. Does nothing for an empty array. Adding an id already in the cache throws.
		/// </summary>
		public static async Task FillGroupCacheWithGroupsAsync(
			IEntityReportDatabase _database,
			string timelinePublishKey,
			int[] unknownGroupIds,
			Dictionary<int, ReportGroup> groupCache,
			CancellationToken cancellationToken)
		{
			if(unknownGroupIds.Any())
			{
				var unknownGroups = await _database.GetGroupsAsync(timelinePublishKey, unknownGroupIds, cancellationToken).ConfigureAwait(false);
				var missingGroups = unknownGroupIds.Except(unknownGroups.Select(g => g.GroupId)).ToArray();

				if(missingGroups.Any())
				{
					throw new InvalidOperationException($"Unknown groups: {string.Join(", ", missingGroups)}");
				}

				unknownGroups.Each(g => groupCache.Add(g.GroupId, g));
			}
		}

		/// <summary>
		/// Joins member group keys with ", " in groupIds order, e.g. keys "a" and "b" give "a, b".
		/// </summary>
		public static string CreateKey(Func<int, ReportGroup> getGroup, int[] groupIds)
		{
			return CreateList(getGroup, groupIds, g => g.Key);
		}

		/// <summary>
		/// Same as CreateKey but joins display names; the order follows groupIds.
		/// </summary>
		public static string CreateName(Func<int, ReportGroup> getGroup, int[] groupIds)
		{
			return CreateList(getGroup, groupIds, g => g.Name);
		}

		/// <summary>
		/// Maps schema name, the state's groupType and the folder's key through ReportGroupTypeMap.
		/// The folder key is null when the state has no folderId, and getFolder is only called when
		/// it has one. A null validReportGroupTypes allows every type; otherwise a type outside the
		/// list throws.
		/// </summary>
		public static ReportGroupType GetReportGroupType(Timeline timeline, EntityValues state, Func<int, ReportFolder> getFolder, ReportGroupType[] validReportGroupTypes)
		{
			var folderId = state.GetValueOrDefault<int?>("folderId");
			var groupType = ReportGroupTypeMap.GetGroupType(
				timeline.Schema.Type.Name,
				state.GetValueOrDefault<string>("groupType"),
				folderId == null ? null : getFolder(folderId.Value).Key);

			if(validReportGroupTypes != null && !validReportGroupTypes.Contains(groupType))
			{
				throw new InvalidOperationException($"Invalid group type: {groupType}");
			}

			return groupType;
		}

		/// <summary>
		/// Collects the keys of entities whose source id is null and asks the timeline service for
		/// them once. Each returned pair is written back through setSourceId, looked up by key in
		/// the same dictionary, so every returned id must be a key of it. Nothing is requested when
		/// all entities already have source ids.
		/// </summary>
		public static async Task FillEntitySourceIdsAsync<T>(
			ITimelineService timelineService,
			string timelineKey, string entityType,
			Dictionary<int, T> entitiesByEntityId,
			Func<T, string> getSourceId,
			Action<T, string> setSourceId,
			CancellationToken cancellationToken)
		{
			var entitiesWithoutSourceIds = entitiesByEntityId.Where(kv => getSourceId(kv.Value) == null).Select(kv => kv.Key).ToArray();
			if(entitiesWithoutSourceIds.Any())
			{
				(await timelineService.GetEntitySourceIdsAsync(timelineKey, entityType, entitiesWithoutSourceIds, cancellationToken).ConfigureAwait(false))
				.Each(kv => setSourceId(entitiesByEntityId[kv.Key], kv.Value));
			}
		}

		/// <summary>
		/// True when any of name, schema version, base schema version, owner or environment
		/// differs; schema names are not compared here because CreateTimeline rejects a name change
		/// before calling this.
		/// </summary>
		public static bool DoesReportTimelineRequireUpdate(ReportTimeline reportTimeline, Timeline timeline)
		{
			return
				reportTimeline.Name != timeline.Name
				|| reportTimeline.SchemaVersion != timeline.Schema.Type.Version
				|| reportTimeline.BaseSchemaVersion != timeline.Schema.Type.BaseType.Version
				|| reportTimeline.OwnerId != timeline.OwnerId
				|| reportTimeline.EnvironmentId != timeline.EnvironmentId;
		}

		/// <summary>
		/// Only timelines using the Activities update protocol get source ids; the three entity
		/// types are filled one after another.
		/// </summary>
		private static async Task FillEntitySourceIdsAsync(
			ITimelineService timelineService,
			Timeline timeline,
			Dictionary<int, ReportFolder> folderCache,
			Dictionary<int, ReportGroup> groupCache,
			Dictionary<int, ReportGroupList> groupListCache,
			CancellationToken cancellationToken)
		{
			cancellationToken.ThrowIfCancellationRequested();

			if(timeline.UpdateProtocol != TimelineUpdateProtocol.Activities)
			{
				return;
			}

			await FillEntitySourceIdsAsync(timelineService, timeline.TimelineKey, EntityTypes.Folder, folderCache, f => f.SourceId, (f, sid) => f.SourceId = sid, cancellationToken).ConfigureAwait(false);
			await FillEntitySourceIdsAsync(timelineService, timeline.TimelineKey, EntityTypes.Group, groupCache, g => g.SourceId, (g, sid) => g.SourceId = sid, cancellationToken).ConfigureAwait(false);
			await FillEntitySourceIdsAsync(timelineService, timeline.TimelineKey, EntityTypes.GroupList, groupListCache, gl => gl.SourceId, (gl, sid) => gl.SourceId = sid, cancellationToken).ConfigureAwait(false);
		}

		/// <summary>
		/// With no stored timeline, builds a new one from the timeline. With a stored one, a
		/// changed schema or base schema name throws, and null is returned when
		/// DoesReportTimelineRequireUpdate finds nothing different. Other is carried over from the
		/// stored timeline, or starts as an empty ExpandoObject.
		/// </summary>
		private static ReportTimeline CreateTimeline(ReportTimeline reportTimeline, Timeline timeline)
		{
			if(reportTimeline != null)
			{
				if(reportTimeline.SchemaName != timeline.Schema.Type.Name)
				{
					throw new InvalidOperationException(
						$"Schema type name change is not supported. " +
						$"Old name is '{reportTimeline.SchemaName}', " +
						$"new name is '{timeline.Schema.Type.Name}.");
				}

				if(reportTimeline.BaseSchemaName != timeline.Schema.Type.BaseType.Name)
				{
					throw new InvalidOperationException(
						$"Schema base type name change is not supported. " +
						$"Old name is '{reportTimeline.BaseSchemaName}', " +
						$"new name is '{timeline.Schema.Type.BaseType.Name}.");
				}

				if(!DoesReportTimelineRequireUpdate(reportTimeline, timeline))
				{
					return null;
				}
			}

			return new ReportTimeline
			{
				TimelineKey = timeline.TimelineKey,
				PublishKey = timeline.PublishKey,
				Name = timeline.Name,
				SchemaName = timeline.Schema.Type.Name,
				SchemaVersion = timeline.Schema.Type.Version,
				BaseSchemaName = timeline.Schema.Type.BaseType.Name,
				BaseSchemaVersion = timeline.Schema.Type.BaseType.Version,
				OwnerId = timeline.OwnerId,
				EnvironmentId = timeline.EnvironmentId,
				Other = reportTimeline?.Other ?? new ExpandoObject()
			};
		}

		/// <summary>
		/// A group list needs at least one group: null or empty groupIds throws before any lookup,
		/// and a failing getGroup propagates.
		/// </summary>
		private static string CreateList(Func<int, ReportGroup> getGroup, int[] groupIds, Func<ReportGroup, string> getValue)
		{
			if(groupIds == null)
			{
				throw new ArgumentNullException(nameof(groupIds));
			}

			if(!groupIds.Any())
			{
				throw new ArgumentException("No groups found.", nameof(groupIds));
			}

			return string.Join(", ", groupIds.Select(id => getValue(getGroup(id))));
		}

		/// <summary>
		/// A list is billable when at least one member group has IsBillable equal to true; the same
		/// null and empty checks apply as in CreateList.
		/// </summary>
		private static bool IsListBillable(Func<int, ReportGroup> getGroup, int[] groupIds)
		{
			if(groupIds == null)
			{
				throw new ArgumentNullException(nameof(groupIds));
			}

			if(!groupIds.Any())
			{
				throw new ArgumentException("No groups found.", nameof(groupIds));
			}

			return groupIds.Any(id => getGroup(id).IsBillable == true);
		}

		/// <summary>
		/// key, name and color are read with GetValue, while the other builders use
		/// GetValueOrDefault for optional fields.
		/// </summary>
		private static ReportFolder CreateReportFolder(int entityId, RandomSequence changeId, EntityValues values)
		{
			return new ReportFolder
			{
				FolderId = entityId,
				Key = values.GetValue<string>("key"),
				Name = values.GetValue<string>("name"),
				Color = values.GetValue<string>("color"),
				CurrentChangeId = changeId,
				Other = values.GetData("key", "name", "color")
			};
		}

		/// <summary>
		/// Name prefers displayName and falls back to name. IsBillable is true when the key matches
		/// the billable tag label, ignoring case. ReportGroupType is stored as a byte, and KeyHash
		/// is computed from the same key.
		/// </summary>
		public static ReportGroup CreateReportGroup(int entityId, RandomSequence changeId, ReportGroupType groupType, EntityValues values)
		{
			return new ReportGroup
			{
				GroupId = entityId,
				Key = values.GetValue<string>("key"),
				KeyHash = ReportHelper.CreateKeyHash(values.GetValue<string>("key")),
				Name = values.GetValueOrDefault<string>("displayName") ?? values.GetValue<string>("name"),
				Color = values.GetValue<string>("color"),
				SkipColor = values.GetValueOrDefault<bool>("skipColor", false),
				Icon16 = values.GetValueOrDefault<byte[]>("icon16"),
				Icon32 = values.GetValueOrDefault<byte[]>("icon32"),
				FolderId = values.GetValueOrDefault<int?>("folderId"),
				IsBillable = values.GetValue<string>("key").Equals(TagLabels.Billable, StringComparison.InvariantCultureIgnoreCase),
				GroupType = values.GetValueOrDefault<string>("groupType"),
				ReportGroupType = (byte)groupType,
				CurrentChangeId = changeId,
				Other = values.GetData("key", "color", "skipColor", "icon16", "icon32", "folderId", "groupType")
			};
		}

		/// <summary>
		/// Key, KeyHash, Name and IsBillable are all derived from the member groups through
		/// getGroup, so every id in groupIds must resolve. Color is optional. The groupIds array is
		/// read anew for each field.
		/// </summary>
		public static ReportGroupList CreateReportGroupList(int entityId, RandomSequence changeId, ReportGroupType groupType, EntityValues values, Func<int, ReportGroup> getGroup)
		{
			return new ReportGroupList
			{
				GroupListId = entityId,
				Key = CreateKey(getGroup, values.GetArray<int>("groupIds")),
				KeyHash = ReportHelper.CreateKeyHash(CreateKey(getGroup, values.GetArray<int>("groupIds"))),
				Name = CreateName(getGroup, values.GetArray<int>("groupIds")),
				Color = values.GetValueOrDefault<string>("color"),
				IsBillable = IsListBillable(getGroup, values.GetArray<int>("groupIds")),
				GroupIds = values.GetArray<int>("groupIds"),
				ReportGroupType = (byte)groupType,
				CurrentChangeId = changeId,
				Other = values.GetData("color", "groupIds")
			};
		}
	}
}
