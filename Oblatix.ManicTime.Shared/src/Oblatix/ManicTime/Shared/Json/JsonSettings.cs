/*
 * One shared Json.NET settings object that leaves out null-valued members when serializing.
 */
using Newtonsoft.Json;

namespace Oblatix.ManicTime.Shared.Json
{
    public static class JsonSettings
    {
        public static JsonSerializerSettings Default { get; } = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore
        };
    }
}
