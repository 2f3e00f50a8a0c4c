/*
 * Reads the application name and version once per process from the entry assembly.
 */
using System;
using System.Reflection;

namespace Oblatix.ManicTime.Shared.SystemInformation
{
    public class SystemInfo
    {
        /// <summary>
        /// The entry assembly can be null when managed code is started by an unmanaged host, so
        /// this library's own assembly is read instead.
        /// </summary>
        public static SystemInfo Current { get; } = new SystemInfo(Assembly.GetEntryAssembly() ?? typeof(SystemInfo).Assembly);

        private SystemInfo(Assembly entryAssembly)
        {
            ApplicationName = entryAssembly.GetName().Name;
            ApplicationVersion = entryAssembly.GetName().Version ?? new Version(0, 0);
        }

        public string ApplicationName { get; }

        public Version ApplicationVersion { get; }
    }
}
