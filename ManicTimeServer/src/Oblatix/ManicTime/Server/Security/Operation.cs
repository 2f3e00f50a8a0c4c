namespace Oblatix.ManicTime.Server.Security
{
    /// <summary>
    /// What a user may do. A user's stored roles name the operations granted.
    /// </summary>
    public enum Operation
    {
        AccessManager
    }
}
