using System;
using System.Linq;
using Microsoft.AspNetCore.Http;

namespace Oblatix.ManicTime.Server.Handlers.Api
{
    public static class ApiHelper
    {
        /// <summary>
        /// An API client accepts JSON (application/json or a +json type); a browser asks for HTML.
        /// </summary>
        public static bool IsApiRequest(HttpRequest request)
        {
            return request.GetTypedHeaders().Accept.Any(a => a.SubType.EndsWith("json", StringComparison.OrdinalIgnoreCase));
        }
    }
}
