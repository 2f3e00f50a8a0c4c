using System;
using System.Linq;
using Microsoft.AspNetCore.Http;

namespace Oblatix.ManicTime.Server.Web
{
    /// <summary>
    /// The API version is the version parameter of an Accept media type
    /// (application/json; version=2); without one, the current version.
    /// </summary>
    public class WebRequest : IWebRequest
    {
        public const int CurrentApiVersion = 3;

        private readonly IHttpContextAccessor _httpContextAccessor;

        public WebRequest(IHttpContextAccessor httpContextAccessor)
        {
            _httpContextAccessor = httpContextAccessor;
        }

        public int ApiVersion
        {
            get
            {
                var version = _httpContextAccessor.HttpContext.Request.GetTypedHeaders().Accept
                    .SelectMany(a => a.Parameters)
                    .FirstOrDefault(p => p.Name.Equals("version", StringComparison.OrdinalIgnoreCase));
                return int.TryParse(version?.Value.Value, out var apiVersion) ? apiVersion : CurrentApiVersion;
            }
        }
    }
}
