namespace Oblatix.ManicTime.Server.Security
{
    /// <summary>
    /// A one-time token that lets the user set a new password.
    /// </summary>
    public class PasswordToken
    {
        public string Token { get; set; }
        public int UserId { get; set; }
    }
}
