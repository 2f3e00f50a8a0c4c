using System.IO;

namespace Oblatix.ManicTime.Shared
{
    public static class PathGenerator
    {
        /// <summary>
        /// The path with the suffix added, numbered (path.suffix.1, path.suffix.2, ...) when a
        /// file of that name already exists.
        /// </summary>
        public static string GetNextFreeFilePath(string path, string suffix)
        {
            var candidate = path + suffix;
            for (var i = 1; File.Exists(candidate); i++)
            {
                candidate = $"{path}{suffix}.{i}";
            }
            return candidate;
        }
    }
}
