/*
 * Reads the well-known folder and database keys from a settings snapshot; TempDir and
 * GetAbsoluteDataPath both build on DataDir.
 */
using System.IO;

namespace Oblatix.ManicTime.Shared
{
    /// <summary>
    /// Well-known settings. Database settings live under databases.{name}.{type}, for example
    /// databases.Core.SQLite.password.
    /// </summary>
    public static class GlobalAppSettingsSnapshotExtensions
    {
        public static string DataDir(this IGlobalAppSettingsSnapshot snapshot)
        {
            // Without a dataDir setting, the folder name Data is used.
            return Paths.GetAbsolutePath(snapshot.Get<string>("dataDir") ?? "Data");
        }

        public static string TempDir(this IGlobalAppSettingsSnapshot snapshot)
        {
            var tempDir = snapshot.Get<string>("tempDir");
            // Without a tempDir setting, the temp folder is Temp inside the data folder.
            return tempDir == null ? Path.Combine(snapshot.DataDir(), "Temp") : Paths.GetAbsolutePath(tempDir);
        }

        /// <summary>
        /// A relative path is resolved against the data folder; an absolute one is kept.
        /// </summary>
        public static string GetAbsoluteDataPath(this IGlobalAppSettingsSnapshot snapshot, string path)
        {
            // GetFullPath also resolves dot segments: data folder /srv/data with path ../logs
            // gives /srv/logs.
            return Path.GetFullPath(Path.Combine(snapshot.DataDir(), path));
        }

        public static string GetConnectionString(this IGlobalAppSettingsSnapshot snapshot, string databaseName, string databaseType)
        {
            return snapshot.GetDatabaseSetting(databaseName, databaseType, "connectionString");
        }

        public static string GetDatabaseSetting(this IGlobalAppSettingsSnapshot snapshot, string databaseName, string databaseType, string key)
        {
            // A missing setting gives null, since Get returns default for string.
            return snapshot.Get<string>($"databases.{databaseName}.{databaseType}.{key}");
        }
    }
}
