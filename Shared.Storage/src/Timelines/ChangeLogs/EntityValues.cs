/*
 * Keeps an entity's fields as a dictionary of JSON tokens. Every incoming value passes through
 * ToToken, so a C# null and a JSON null are both stored as a present field with a null token
 * rather than a missing key. Reads convert a token to the requested type on demand, while
 * enumeration yields the raw tokens as objects. Each changing method copies the fields into a
 * fresh dictionary, applies its edits and builds new EntityValues, so an instance does not change
 * after construction. UpdateEntityIds uses the entity type's schema to know which fields hold ids
 * of other entities.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Shared.Storage.Timelines.ChangeLogs.Schema;

namespace Shared.Storage.Timelines.ChangeLogs
{
    /// <summary>
    /// The field values of an entity, kept as JSON values, immutable. Changing methods return new
    /// values.
    /// </summary>
    public class EntityValues : IEnumerable<KeyValuePair<string, object>>
    {
        /// <summary>
        /// Field name to token; a field can be present with a null token, which ContainsKey counts
        /// but GetToken cannot tell apart from a missing field.
        /// </summary>
        private readonly Dictionary<string, JToken> _values;

        /// <summary>
        /// One shared instance with no fields; sharing works because no member writes to _values
        /// after construction.
        /// </summary>
        public static EntityValues Empty { get; } = new EntityValues(Enumerable.Empty<KeyValuePair<string, object>>());

        public EntityValues(IEnumerable<KeyValuePair<string, object>> values)
        {
            // ToDictionary throws ArgumentException on a duplicate key, so the input must not
            // repeat a field name.
            _values = values.ToDictionary(kv => kv.Key, kv => ToToken(kv.Value));
        }

        public static EntityValues CreateNonNullValues(params KeyValuePair<string, object>[] values)
        {
            // Drops C# null values so those fields end up absent; a JValue holding JSON null is
            // not a C# null, passes this filter and is stored as a null token.
            return new EntityValues(values.Where(kv => kv.Value != null));
        }

        public bool ContainsKey(string key)
        {
            return _values.ContainsKey(key);
        }

        /// <summary>
        /// Throws KeyNotFoundException when the entity has no such field.
        /// </summary>
        public T GetValue<T>(string key)
        {
            // The indexer throws on a missing key, while a present field with a null token gives
            // default(T), for example 0 for int.
            var token = _values[key];
            return token == null ? default : token.ToObject<T>();
        }

        public T[] GetArray<T>(string key)
        {
            return GetValue<T[]>(key);
        }

        internal JToken GetToken(string key)
        {
            // Unlike GetValue, a missing field and a null field both give null here.
            return _values.TryGetValue(key, out var token) ? token : null;
        }

        /// <summary>
        /// The fields other than the excluded ones, as an object for a report's Other column.
        /// </summary>
        public ExpandoObject GetData(params string[] excludedKeys)
        {
            var data = new ExpandoObject();
            IDictionary<string, object> fields = data;
            foreach (var kv in _values.Where(kv => !excludedKeys.Contains(kv.Key)))
            {
                // Null tokens stay null; other tokens are converted with ToObject<object>.
                fields[kv.Key] = kv.Value?.ToObject<object>();
            }
            return data;
        }

        public EntityValues AddOrReplaceWith(IEnumerable<KeyValuePair<string, object>> values)
        {
            // Enumerating this yields tokens, which ToToken keeps as they are; new values replace
            // by key, so {a:1} with (a,2),(b,3) gives {a:2,b:3}.
            var result = new Dictionary<string, object>(this);
            foreach (var kv in values)
            {
                result[kv.Key] = kv.Value;
            }
            return new EntityValues(result);
        }

        public EntityValues AddOrReplaceWith(string key, object value)
        {
            return AddOrReplaceWith(new[] { new KeyValuePair<string, object>(key, value) });
        }

        public EntityValues RemoveNullValues()
        {
            return new EntityValues(this.Where(kv => kv.Value != null));
        }

        /// <summary>
        /// The values with the ids in the entity type's reference fields mapped through
        /// oldToNewId; ids not in the map stay.
        /// </summary>
        public EntityValues UpdateEntityIds(EntityTypeSchema entityType, Dictionary<int, int> oldToNewId)
        {
            var result = new Dictionary<string, object>(this);
            // Only reference fields the entity has are touched, and a field with a null token is
            // copied unchanged.
            foreach (var field in entityType.ReferenceFields.Where(ContainsKey))
            {
                var token = _values[field];
                // An array field is mapped element by element: [3,7] with the map {3→10} becomes
                // [10,7].
                if (token is JArray array)
                    result[field] = array.Select(t => Map(t.ToObject<int>(), oldToNewId)).ToArray();
                else if (token != null)
                    result[field] = Map(token.ToObject<int>(), oldToNewId);
            }
            return new EntityValues(result);
        }

        public IEnumerator<KeyValuePair<string, object>> GetEnumerator()
        {
            // Values are the stored JTokens themselves, or null for null fields, not converted CLR
            // values.
            return _values.Select(kv => new KeyValuePair<string, object>(kv.Key, kv.Value)).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        private static int Map(int id, Dictionary<int, int> oldToNewId)
        {
            return oldToNewId.TryGetValue(id, out var newId) ? newId : id;
        }

        private static JToken ToToken(object value)
        {
            if (value == null)
                return null;
            var token = value as JToken ?? JToken.FromObject(value);
            // A JSON null token is stored as a C# null, so both forms of null look the same
            // afterwards.
            return token.Type == JTokenType.Null ? null : token;
        }
    }
}
