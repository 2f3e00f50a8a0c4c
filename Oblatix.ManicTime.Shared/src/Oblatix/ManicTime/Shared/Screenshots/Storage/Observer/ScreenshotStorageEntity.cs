using System;

namespace Oblatix.ManicTime.Shared.Screenshots.Storage.Observer
{
    /// <summary>
    /// A screenshot file with the user, device and capture day its folders name.
    /// </summary>
    public class ScreenshotStorageEntity
    {
        public ScreenshotStorageEntity(int? userId, string environmentId, DateTime date, ScreenshotPathWithSize file)
        {
            UserId = userId;
            EnvironmentId = environmentId;
            Date = date;
            File = file;
        }

        public int? UserId { get; }

        public string EnvironmentId { get; }

        public DateTime Date { get; }

        public ScreenshotPathWithSize File { get; }
    }
}
