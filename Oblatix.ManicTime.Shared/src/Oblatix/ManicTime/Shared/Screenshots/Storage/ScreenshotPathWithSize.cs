/*
 * Pairs a screenshot's path in the storage layout with its file size as the storage reports it.
 */
namespace Oblatix.ManicTime.Shared.Screenshots.Storage
{
    public class ScreenshotPathWithSize
    {
        public ScreenshotPathWithSize(string path, long size)
        {
            Path = path;
            Size = size;
        }

        public string Path { get; }

        public long Size { get; }
    }
}
