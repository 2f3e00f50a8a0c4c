using System;
using System.Linq;
using Shared.Storage.DatabaseInitialization.Sql;

namespace Shared.Storage.Reporting.ActivityReport.Sql
{
	/// <summary>
	/// The reports database as the versions after it expect it: the document store with its
	/// sequences, the report registry, the report tables (the common groups still without
	/// UpperKey, which 2.1.0.0 adds) and the tables mirrored from the core database. Each
	/// database names its types for date and time, binary data, long text, flags and the Key column,
	/// and how the document store's tables are created where the core database may hold them.
	/// </summary>
	public class SqlActivityReportDbVersionUpdater_2_0_0_0 : SqlScriptDatabaseVersionUpdater
	{
		/// <summary>
		/// The five strings go into the script unquoted, so each must already be valid for the
		/// target database. createSharedTable is called with Sequence and then Document. The
		/// opening parenthesis of the column list follows its result directly, so it must return
		/// the statement text up to that point.
		/// </summary>
		public SqlActivityReportDbVersionUpdater_2_0_0_0(string dateTime, string blob, string text, string boolean, string key, Func<string, string> createSharedTable)
			: base(new Version(2, 0, 0, 0), CreateScript(dateTime, blob, text, boolean, key, createSharedTable))
		{
		}

		/// <summary>
		/// Statements run in this order: the document store, the Report registry, the per-report
		/// Ar_ tables keyed by ReportId plus their own id, the two common tables, the group time
		/// tables, and then Ar_User, Ar_Team, Ar_Category, Ar_CategoryGroup and Ar_Environment,
		/// which have no ReportId. The unique (ReportGroupType, KeyHash) indexes let each hash of
		/// one type own a single CommonId, which Ar_Group and Ar_GroupList store in indexed
		/// CommonId columns. Ar_Environment has the same five columns, in the same order, as the
		/// table SqlEnvironmentReportDatabaseProvider describes.
		/// </summary>
		private static string CreateScript(string dateTime, string blob, string text, string boolean, string key, Func<string, string> createSharedTable) =>
			createSharedTable("Sequence") + "(Name varchar(400) not null primary key, Value integer not null);" +
			createSharedTable("Document") + $"(DocumentType varchar(100) not null, Id varchar(400) not null, Timestamp varchar(50) null, Data {text} not null, primary key(DocumentType, Id));" +
			"create table Report(ReportId integer not null primary key, ReportName varchar(100) not null, TimelinePublishKey varchar(100) not null, TimelineKey varchar(100) null, " +
			"SubscriptionKey varchar(400) null, SubscriptionSequence integer null, SubscriptionRandomValue integer null, Timestamp varchar(50) not null, IsDeleted integer not null);" +
			"create index IX_Report_TimelinePublishKey on Report(ReportName, TimelinePublishKey);" +
			$"create table Ar_Timeline(ReportId integer not null primary key, TimelineKey varchar(100) null, PublishKey varchar(100) null, Name {text} null, SchemaName varchar(100) null, " +
			$"SchemaVersion varchar(50) null, BaseSchemaName varchar(100) null, BaseSchemaVersion varchar(50) null, OwnerId integer null, EnvironmentId varchar(100) null, Other {text} null);" +
			$"create table Ar_Folder(ReportId integer not null, FolderId integer not null, {key} {text} null, Name {text} null, Color varchar(50) null, SourceId varchar(400) null, " +
			$"CurrentChangeSequence integer null, CurrentChangeRandomValue integer null, Other {text} null, primary key(ReportId, FolderId));" +
			$"create table Ar_Group(ReportId integer not null, GroupId integer not null, ReportGroupType integer not null, KeyHash varchar(100) null, {key} {text} null, Name {text} null, " +
			$"Color varchar(50) null, SkipColor {boolean} null, Icon16 {blob} null, Icon32 {blob} null, FolderId integer null, GroupType varchar(100) null, IsBillable {boolean} null, CommonId integer null, " +
			$"SourceId varchar(400) null, CurrentChangeSequence integer null, CurrentChangeRandomValue integer null, Other {text} null, primary key(ReportId, GroupId));" +
			"create index IX_Ar_Group_KeyHash on Ar_Group(ReportId, KeyHash);" +
			"create index IX_Ar_Group_CommonId on Ar_Group(CommonId);" +
			$"create table Ar_GroupList(ReportId integer not null, GroupListId integer not null, ReportGroupType integer not null, KeyHash varchar(100) null, {key} {text} null, Name {text} null, " +
			$"Color varchar(50) null, IsBillable {boolean} null, GroupIds {text} null, CommonId integer null, SourceId varchar(400) null, CurrentChangeSequence integer null, " +
			$"CurrentChangeRandomValue integer null, Other {text} null, primary key(ReportId, GroupListId));" +
			"create index IX_Ar_GroupList_CommonId on Ar_GroupList(CommonId);" +
			$"create table Ar_Activity(ReportId integer not null, ActivityId integer not null, Name {text} null, GroupId integer null, CommonGroupId integer null, GroupListId integer null, " +
			$"CommonGroupListId integer null, IsActive {boolean} null, IsBillable {boolean} null, StartLocalTime {dateTime} not null, StartUtcTime {dateTime} not null, EndLocalTime {dateTime} not null, " +
			$"EndUtcTime {dateTime} not null, Notes {text} null, RelatedActivityId integer null, SourceId varchar(400) null, CurrentChangeSequence integer null, CurrentChangeRandomValue integer null, " +
			$"Other {text} null, primary key(ReportId, ActivityId));" +
			"create index IX_Ar_Activity_GroupId on Ar_Activity(ReportId, GroupId);" +
			"create index IX_Ar_Activity_GroupListId on Ar_Activity(ReportId, GroupListId);" +
			$"create table Ar_ActivityByHour(ReportId integer not null, Hour {dateTime} not null, ActivityId integer not null, primary key(ReportId, Hour, ActivityId));" +
			$"create table Ar_CommonGroup(CommonId integer not null primary key, ReportGroupType integer not null, KeyHash varchar(100) not null, GroupType varchar(100) null, {key} {text} null, " +
			$"Name {text} null, Color varchar(50) null, Icon16 {blob} null, Icon32 {blob} null, IsBillable {boolean} null);" +
			"create unique index IX_Ar_CommonGroup_KeyHash on Ar_CommonGroup(ReportGroupType, KeyHash);" +
			$"create table Ar_CommonGroupList(CommonId integer not null primary key, ReportGroupType integer not null, KeyHash varchar(100) not null, {key} {text} null, Name {text} null, " +
			$"Color varchar(50) null, IsBillable {boolean} null);" +
			"create unique index IX_Ar_CommonGroupList_KeyHash on Ar_CommonGroupList(ReportGroupType, KeyHash);" +
			string.Concat(new[] { ReportGroupType.Application, ReportGroupType.Document, ReportGroupType.WebSite, ReportGroupType.Tag }.SelectMany(t => ActivityReportTimeTableRules.All.Select(r =>
				$"create table {ActivityReportTables.GetGroupTimeTableName("Ar_", r.TimeGrouping, (byte)t)}(ReportId integer not null, Hour {dateTime} not null, " +
				$"{(r.ContainsDayOfWeekColumn ? "DayOfWeek integer not null, " : "")}CommonId integer not null, TotalSeconds integer not null, " +
				$"primary key(ReportId, Hour, {(r.ContainsDayOfWeekColumn ? "DayOfWeek, " : "")}CommonId));"))) +
			$"create table Ar_User(UserId integer not null primary key, UserKey varchar(100) null, Username varchar(400) null, DisplayName {text} null, Name {text} null, " +
			$"UpdatedUtcTime {dateTime} null, Timestamp varchar(50) null, Other {text} null);" +
			$"create table Ar_Team(TeamId integer not null primary key, Name {text} null, Members {text} null, UpdatedUtcTime {dateTime} null, Timestamp varchar(50) null, Other {text} null);" +
			$"create table Ar_Category(CategoryId integer not null primary key, Name {text} null, UpdatedUtcTime {dateTime} null, Timestamp varchar(50) null, Other {text} null);" +
			"create table Ar_CategoryGroup(CategoryGroupId varchar(400) not null primary key, ReportGroupType integer null, GroupKeyHash varchar(100) null, SchemaName varchar(100) null, " +
			$"GroupKey {text} null, CategoryId integer null, UpdatedUtcTime {dateTime} null, Timestamp varchar(50) null, Other {text} null);" +
			$"create table Ar_Environment(EnvironmentId varchar(100) not null primary key, DeviceName {text} null, UpdatedUtcTime {dateTime} null, Timestamp varchar(50) null, Other {text} null);";
	}
}
