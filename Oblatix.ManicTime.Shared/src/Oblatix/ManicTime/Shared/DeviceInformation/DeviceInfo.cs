namespace Oblatix.ManicTime.Shared.DeviceInformation
{
    public class DeviceInfo
    {
        public DeviceInfo(string environmentId, string deviceName)
        {
            EnvironmentId = environmentId;
            DeviceName = deviceName;
        }

        /// <summary>
        /// Identifies this installation; stays the same across restarts.
        /// </summary>
        public string EnvironmentId { get; }

        public string DeviceName { get; }
    }
}
