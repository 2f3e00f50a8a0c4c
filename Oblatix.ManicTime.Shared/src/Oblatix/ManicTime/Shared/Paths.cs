using System;
using System.IO;

namespace Oblatix.ManicTime.Shared
{
    public static class Paths
    {
        public static string ApplicationDir => AppContext.BaseDirectory;

        /// <summary>
        /// A relative path is resolved against the application folder; an absolute one is kept.
        /// </summary>
        public static string GetAbsolutePath(string path)
        {
            return Path.GetFullPath(Path.Combine(ApplicationDir, path));
        }
    }
}
