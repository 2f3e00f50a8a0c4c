using System;
using System.Globalization;
using System.IO;

namespace Oblatix.ManicTime.Shared.Screenshots.Storage
{
    /// <summary>
    /// The folder layout of screenshots, relative to the storage root: user / device (environment id) /
    /// capture day (yyyy-MM-dd) / files. Screenshots without a user go under the NoUser folder.
    /// </summary>
    public class ScreenshotDirectoryBuilder
    {
        public const string NoUserDirectoryName = "NoUser";
        public const string CaptureDateFormat = "yyyy-MM-dd";

        public string BuildRootDirectory()
        {
            return string.Empty;
        }

        public string BuildUserLevelDirectory(int? userId)
        {
            return (userId?.ToString(CultureInfo.InvariantCulture) ?? NoUserDirectoryName) + Path.DirectorySeparatorChar;
        }

        public ScreenshotDirectory BuildDeviceLevelDirectory(int? userId, string environmentId)
        {
            return new ScreenshotDirectory(BuildUserLevelDirectory(userId) + environmentId);
        }

        public ScreenshotDirectory BuildCaptureLevelDirectory(int? userId, string environmentId, DateTime date)
        {
            return new ScreenshotDirectory(BuildDeviceLevelDirectory(userId, environmentId).Directory + date.ToString(CaptureDateFormat, CultureInfo.InvariantCulture));
        }
    }
}
