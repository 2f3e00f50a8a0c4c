namespace Oblatix.ManicTime.Server.Settings
{
    /// <summary>
    /// The SMTP server that mails go through; credentials are sent when Username is set.
    /// </summary>
    public class ServerMailingSettings
    {
        public bool Enabled { get; set; }
        public string Server { get; set; }
        public int Port { get; set; } = 25;
        public bool EnableSsl { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string FromAddress { get; set; }
    }
}
