namespace Oblatix.ManicTime.Shared.Screenshots.Storage
{
    /// <summary>
    /// One folder of the layout. Path names the folder ("1/PC/2020-01-31"); Directory is the same
    /// folder as a directory, ending in a separator ("1/PC/2020-01-31/"), so what lies under it are
    /// its children.
    /// </summary>
    public class ScreenshotDirectory
    {
        public ScreenshotDirectory(string path)
        {
            Path = path;
            Directory = path + System.IO.Path.DirectorySeparatorChar;
        }

        public string Path { get; }

        public string Directory { get; }
    }
}
