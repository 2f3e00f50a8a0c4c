namespace Oblatix.ManicTime.Shared.Screenshots.Storage.Store
{
    /// <summary>
    /// A screenshot whose save stream was committed: it is in storage now.
    /// </summary>
    public class ScreenshotStreamCommitedEvent
    {
        public ScreenshotStreamCommitedEvent(ScreenshotPathWithSize screenshotPathWithSize)
        {
            ScreenshotPathWithSize = screenshotPathWithSize;
        }

        public ScreenshotPathWithSize ScreenshotPathWithSize { get; }
    }
}
