namespace Oblatix.ManicTime.Server.Controllers.WebSite.Login.Model
{
    /// <summary>
    /// View model of the "ResetPassword" page. MailingEnabled holds JSON text ("true" or
    /// "false") for the page's script.
    /// </summary>
    public class ResetPasswordHomeModel
    {
        public string MailingEnabled { get; set; }
    }
}
