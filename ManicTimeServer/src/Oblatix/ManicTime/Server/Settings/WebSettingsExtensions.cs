/*
 * Reads web settings from a settings snapshot, each falling back to a fixed value when no source
 * holds its key.
 */
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared;

namespace Oblatix.ManicTime.Server.Settings
{
    public static class WebSettingsExtensions
    {
        public static bool DemoEnabled(this IGlobalAppSettingsSnapshot snapshot)
        {
            // Reading as bool? lets a missing key come back as null and turn into false, so demo
            // mode stays off unless set.
            return snapshot.Get<bool?>("demo.enabled") ?? false;
        }

        /// <summary>
        /// The sign-in scheme; Basic is the only one there is.
        /// </summary>
        public static string AuthenticationType(this IGlobalAppSettingsSnapshot snapshot)
        {
            return snapshot.Get<string>("authentication.type") ?? BasicAuthenticationHandler.SchemeName;
        }
    }
}
