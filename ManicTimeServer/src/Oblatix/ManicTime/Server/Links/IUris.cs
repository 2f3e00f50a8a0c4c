namespace Oblatix.ManicTime.Server.Links
{
    /// <summary>
    /// Absolute addresses of the server's resources, as the current request reaches the server.
    /// </summary>
    public interface IUris
    {
        string Home { get; }

        string SetPassword(string token);
    }
}
