using System.Collections.Generic;
using System.Linq;

namespace Oblatix.ManicTime.Shared
{
    /// <summary>
    /// Ordered layers of settings. A later source wins over an earlier one; the default source is
    /// read only for keys that no other source holds.
    /// </summary>
    public class GlobalAppSettings
    {
        private readonly List<ISettingsSource> _sources = new List<ISettingsSource>();
        private ISettingsSource _defaultSource;

        public void AddSource(ISettingsSource source)
        {
            lock (_sources)
            {
                _sources.Add(source);
            }
        }

        public void SetDefaultSource(ISettingsSource source)
        {
            _defaultSource = source;
        }

        public IGlobalAppSettingsSnapshot GetSnapshot()
        {
            lock (_sources)
            {
                return new GlobalAppSettingsSnapshot(_sources.Select(s => s.Load()).ToArray(), _defaultSource?.Load());
            }
        }
    }
}
