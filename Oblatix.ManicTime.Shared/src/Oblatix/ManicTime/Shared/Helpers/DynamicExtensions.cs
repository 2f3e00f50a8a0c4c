/*
 * Sets a member of an ExpandoObject by name through its dictionary view, replacing any existing
 * value, and returns the same object.
 */
using System.Collections.Generic;
using System.Dynamic;

namespace Oblatix.ManicTime.Shared.Helpers
{
    public static class DynamicExtensions
    {
        public static ExpandoObject AddOrUpdate(this ExpandoObject value, string name, object memberValue)
        {
            ((IDictionary<string, object>)value)[name] = memberValue;
            return value;
        }
    }
}
