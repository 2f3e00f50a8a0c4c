/*
 * Serves settings from memory: each Load returns the Values object of the DynamicSettings given at
 * construction.
 */
using Newtonsoft.Json.Linq;

namespace Oblatix.ManicTime.Shared
{
    public class MemorySettingsSource : ISettingsSource
    {
        private readonly DynamicSettings _settings;

        public MemorySettingsSource(DynamicSettings settings)
        {
            _settings = settings;
        }

        public JObject Load()
        {
            return _settings.Values;
        }
    }
}
