namespace Oblatix.ManicTime.Shared.Screenshots.Storage.Observer
{
    /// <summary>
    /// A created screenshot has only NewEntity, a deleted one only OldEntity.
    /// </summary>
    public class ScreenshotStorageEntityChanged
    {
        public ScreenshotStorageEntityChanged(ScreenshotStorageEntityChange change, ScreenshotStorageEntity oldEntity, ScreenshotStorageEntity newEntity)
        {
            Change = change;
            OldEntity = oldEntity;
            NewEntity = newEntity;
        }

        public ScreenshotStorageEntityChange Change { get; }

        public ScreenshotStorageEntity OldEntity { get; }

        public ScreenshotStorageEntity NewEntity { get; }
    }
}
