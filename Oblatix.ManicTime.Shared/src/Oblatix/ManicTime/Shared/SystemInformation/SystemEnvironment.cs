/*
 * Describes the running application and device. CreateCurrent fills it from the device info, the
 * entry assembly's details and the operating system.
 */
using System;
using Oblatix.ManicTime.Shared.DeviceInformation;

namespace Oblatix.ManicTime.Shared.SystemInformation
{
    /// <summary>
    /// The application and device that made a change.
    /// </summary>
    public class SystemEnvironment
    {
        public string EnvironmentId { get; set; }
        public string DeviceName { get; set; }
        public string ApplicationName { get; set; }
        public string ApplicationVersion { get; set; }
        public string OperatingSystem { get; set; }

        public static SystemEnvironment CreateCurrent(SystemInfo systemInfo, DeviceInfo deviceInfo)
        {
            // The version is stored as text and the operating system is read from this process's
            // Environment.OSVersion, so the result describes the machine the code runs on.
            return new SystemEnvironment
            {
                EnvironmentId = deviceInfo.EnvironmentId,
                DeviceName = deviceInfo.DeviceName,
                ApplicationName = systemInfo.ApplicationName,
                ApplicationVersion = systemInfo.ApplicationVersion.ToString(),
                OperatingSystem = Environment.OSVersion.ToString()
            };
        }
    }
}
