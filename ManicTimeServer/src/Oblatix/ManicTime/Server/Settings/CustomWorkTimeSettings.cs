namespace Oblatix.ManicTime.Server.Settings
{
    /// <summary>
    /// A private section of the server settings; no setting of it is read in this program.
    /// </summary>
    public class CustomWorkTimeSettings
    {
    }
}
