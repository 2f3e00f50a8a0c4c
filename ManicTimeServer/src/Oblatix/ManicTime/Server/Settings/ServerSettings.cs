using System;
using System.Collections.Generic;

namespace Oblatix.ManicTime.Server.Settings
{
    /// <summary>
    /// The server's settings kept in the core database. The copy constructor copies the values,
    /// not the sections they point to.
    /// </summary>
    public class ServerSettings
    {
        public ServerSettings()
        {
        }

        public ServerSettings(ServerSettings other)
        {
            MailingSettings = other.MailingSettings;
            ActiveTimeSettings = other.ActiveTimeSettings;
            Setup = other.Setup;
            CustomWorkTimeSettings = other.CustomWorkTimeSettings;
            FirstDayOfWeek = other.FirstDayOfWeek;
            ShiftDayStart = other.ShiftDayStart;
        }

        public ServerMailingSettings MailingSettings { get; set; } = new ServerMailingSettings();
        public ServerActiveTimeSettings ActiveTimeSettings { get; set; } = new ServerActiveTimeSettings();
        public string Setup { get; set; }
        public List<CustomWorkTimeSettings> CustomWorkTimeSettings { get; set; } = new List<CustomWorkTimeSettings>();
        public DayOfWeek FirstDayOfWeek { get; set; } = DayOfWeek.Monday;
        /// <summary>
        /// Hours by which a reporting day starts after midnight.
        /// </summary>
        public int ShiftDayStart { get; set; }
    }
}
