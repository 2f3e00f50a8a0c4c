namespace Oblatix.ManicTime.Shared.Screenshots
{
    public static class ScreenshotSettingsExtensions
    {
        public const string StorageKey = "screenshots.storage";
        public const string StorageConnectionStringKey = "screenshots.storageConnectionString";

        /// <summary>
        /// The connection string of the screenshot storage, or null when none is set.
        /// </summary>
        public static string GetScreenshotStorageConnectionString(this IGlobalAppSettingsSnapshot snapshot)
        {
            return snapshot.Get<string>(StorageConnectionStringKey);
        }
    }
}
