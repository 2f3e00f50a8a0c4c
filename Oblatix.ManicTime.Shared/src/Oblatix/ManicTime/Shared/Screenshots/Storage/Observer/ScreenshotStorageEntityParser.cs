/*
 * Turns a stored file path back into the user, device and capture day named by its folders.
 */
using System;
using System.Globalization;
using Oblatix.ManicTime.Shared.Screenshots.Storage.Store;

namespace Oblatix.ManicTime.Shared.Screenshots.Storage.Observer
{
    public static class ScreenshotStorageEntityParser
    {
        /// <summary>
        /// Reads a file path of the store's layout, "[/]user/device/yyyy-MM-dd/file"; false for any
        /// other path.
        /// </summary>
        public static bool TryParseScreenshotStorageEntity(ScreenshotStore screenshotStore, ScreenshotPathWithSize screenshotPathWithSize, out ScreenshotStorageEntity screenshotStorageEntity)
        {
            screenshotStorageEntity = null;
            // Splitting on both separators and dropping empty pieces gives four parts for both
            // "/1/PC/2020-01-31/a.png" and 1\PC\2020-01-31\a.png.
            var parts = screenshotPathWithSize.Path.Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries);
            int userId = 0;
            // NumberStyles.None accepts plain digits only, so "-1" or " 1" fails. For the NoUser
            // folder userId stays 0, and the constructor call below turns it into null.
            if (parts.Length != 4
                || (parts[0] != ScreenshotDirectoryBuilder.NoUserDirectoryName && !int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out userId))
                || !DateTime.TryParseExact(parts[2], ScreenshotDirectoryBuilder.CaptureDateFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
            {
                return false;
            }

            screenshotStorageEntity = new ScreenshotStorageEntity(parts[0] == ScreenshotDirectoryBuilder.NoUserDirectoryName ? (int?)null : userId, parts[1], date, screenshotPathWithSize);
            return true;
        }
    }
}
