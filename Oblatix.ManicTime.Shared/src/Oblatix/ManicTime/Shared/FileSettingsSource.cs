using System.IO;
using Newtonsoft.Json.Linq;

namespace Oblatix.ManicTime.Shared
{
    /// <summary>
    /// A JSON settings file, read each time a snapshot is taken. A missing file reads as empty.
    /// </summary>
    public class FileSettingsSource : ISettingsSource
    {
        public FileSettingsSource(string path)
        {
            Path = path;
        }

        public string Path { get; }

        public JObject Load()
        {
            return File.Exists(Path) ? JObject.Parse(File.ReadAllText(Path)) : new JObject();
        }
    }
}
