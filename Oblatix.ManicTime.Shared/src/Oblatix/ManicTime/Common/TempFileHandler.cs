using System.IO;
using Oblatix.ManicTime.Shared;

namespace Oblatix.ManicTime.Common
{
    /// <summary>
    /// Places temporary files in the temp folder from settings.
    /// </summary>
    public class TempFileHandler
    {
        private readonly IGlobalAppSettingsSnapshot _appSettingsSnapshot;

        public TempFileHandler(IGlobalAppSettingsSnapshot appSettingsSnapshot)
        {
            _appSettingsSnapshot = appSettingsSnapshot;
        }

        /// <summary>
        /// The path of a file of the same name in the temp folder.
        /// </summary>
        public string GetFullPath(string path)
        {
            return Path.Combine(_appSettingsSnapshot.TempDir(), Path.GetFileName(path));
        }

        public void EnsureTempDirectoryExists()
        {
            Directory.CreateDirectory(_appSettingsSnapshot.TempDir());
        }
    }
}
