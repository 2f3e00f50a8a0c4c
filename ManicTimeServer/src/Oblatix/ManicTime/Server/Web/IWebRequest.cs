namespace Oblatix.ManicTime.Server.Web
{
    public interface IWebRequest
    {
        /// <summary>
        /// The API version the request asks for.
        /// </summary>
        int ApiVersion { get; }
    }
}
