using System.Collections.Generic;
using Oblatix.ManicTime.Server.Links;

namespace Oblatix.ManicTime.Server.Resources.V3
{
    /// <summary>
    /// The API's entry document from version 3: its links as an object of href by rel.
    /// </summary>
    public class V3HomeResource
    {
        public Dictionary<string, string> Links { get; set; }

        public static V3HomeResource Create(IUris uris)
        {
            return new V3HomeResource { Links = new Dictionary<string, string> { ["self"] = uris.Home } };
        }
    }
}
