/*
 * The two kinds of screenshot storage change: a file was created, or a file was deleted.
 */
namespace Oblatix.ManicTime.Shared.Screenshots.Storage.Observer
{
    public enum ScreenshotStorageEntityChange
    {
        ScreenshotCreated,
        ScreenshotDeleted
    }
}
