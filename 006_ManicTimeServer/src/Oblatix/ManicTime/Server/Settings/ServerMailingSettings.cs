namespace Oblatix.ManicTime.Server.Settings
{
    public class ServerMailingSettings
    {
        public bool Enabled { get; set; }
    }
}
