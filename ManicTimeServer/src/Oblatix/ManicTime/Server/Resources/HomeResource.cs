using Oblatix.ManicTime.Server.Links;

namespace Oblatix.ManicTime.Server.Resources
{
    /// <summary>
    /// The API's entry document, version 2: its links as a list of rel and href.
    /// </summary>
    public class HomeResource
    {
        public Link[] Links { get; set; }

        public static HomeResource Create(IUris uris)
        {
            return new HomeResource { Links = new[] { new Link { Rel = "self", Href = uris.Home } } };
        }
    }
}
