using System;
using Newtonsoft.Json.Linq;

namespace Oblatix.ManicTime.Shared
{
    /// <summary>
    /// Settings built in code. Each dotted key is stored as a path of nested objects.
    /// </summary>
    public class DynamicSettings
    {
        public JObject Values { get; } = new JObject();

        public DynamicSettings Update(string key, string value)
        {
            var segments = key.Split('.');
            var current = Values;
            for (var i = 0; i < segments.Length - 1; i++)
            {
                if (!(current.GetValue(segments[i], StringComparison.OrdinalIgnoreCase) is JObject child))
                {
                    child = new JObject();
                    current[segments[i]] = child;
                }
                current = child;
            }
            current[segments[segments.Length - 1]] = value;
            return this;
        }
    }
}
