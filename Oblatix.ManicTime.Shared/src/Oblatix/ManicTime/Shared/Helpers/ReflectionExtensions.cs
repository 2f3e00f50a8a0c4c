/*
 * Type-discovery helpers: list an assembly's loadable types and test whether a type can be
 * assigned to T.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Oblatix.ManicTime.Shared.Helpers
{
    public static class ReflectionExtensions
    {
        /// <summary>
        /// The assembly's types; when some cannot be loaded, the ones that could.
        /// </summary>
        public static IEnumerable<Type> GetTypesOrEmpty(this Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                // The exception's Types array holds null for each type that failed to load.
                return ex.Types.Where(t => t != null);
            }
        }

        public static bool ImplementsInterface<T>(this Type type)
        {
            // T itself is excluded; interfaces extending T and abstract classes still count.
            return typeof(T).IsAssignableFrom(type) && type != typeof(T);
        }
    }
}
