namespace Oblatix.ManicTime.Server.Controllers.WebSite.Login.Model
{
    /// <summary>
    /// View model of the "SetPassword" page. SetPasswordType is written into the page's script as
    /// a number.
    /// </summary>
    public class SetPasswordHomeModel
    {
        public string Username { get; set; }
        public string UserDisplayName { get; set; }
        public int SetPasswordType { get; set; }
        public string AuthenticationType { get; set; }
    }
}
