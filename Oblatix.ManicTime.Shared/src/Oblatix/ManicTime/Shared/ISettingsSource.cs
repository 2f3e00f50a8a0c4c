using Newtonsoft.Json.Linq;

namespace Oblatix.ManicTime.Shared
{
    /// <summary>
    /// One layer of settings. Load returns the layer's current values as nested JSON objects, so
    /// a dotted key such as "activityReport.enabled" is a path into them.
    /// </summary>
    public interface ISettingsSource
    {
        JObject Load();
    }
}
