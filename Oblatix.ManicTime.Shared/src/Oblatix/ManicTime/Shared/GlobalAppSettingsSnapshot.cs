/*
 * Answers setting lookups from JSON objects that were loaded earlier: the layers are searched from
 * last to first, and the defaults object is searched only when no layer holds the key.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Oblatix.ManicTime.Shared
{
    public class GlobalAppSettingsSnapshot : IGlobalAppSettingsSnapshot
    {
        private readonly JObject[] _layers;
        private readonly JObject _defaults;

        public GlobalAppSettingsSnapshot(JObject[] layers, JObject defaults)
        {
            _layers = layers;
            _defaults = defaults;
        }

        public T Get<T>(string key)
        {
            var token = Find(key);
            return token == null ? default : token.ToObject<T>();
        }

        public T[] GetArray<T>(string key)
        {
            var token = Find(key);
            if (token == null)
                return new T[0];
            // A single value is wrapped, so "x" under the key reads as a one-item array.
            return token is JArray array ? array.ToObject<T[]>() : new[] { token.ToObject<T>() };
        }

        private JToken Find(string key)
        {
            return _layers.Reverse().Select(layer => Find(layer, key)).FirstOrDefault(t => t != null) ?? Find(_defaults, key);
        }

        private static JToken Find(JObject root, string key)
        {
            JToken current = root;
            foreach (var segment in key.Split('.'))
            {
                // Segments match case-insensitively; once a segment is missing, current stays null
                // to the end.
                current = (current as JObject)?.GetValue(segment, StringComparison.OrdinalIgnoreCase);
            }
            // A JSON null counts as absent, so an earlier layer or the defaults still apply.
            return current == null || current.Type == JTokenType.Null ? null : current;
        }
    }
}
