/*
 * Builds absolute links from the scheme, host and path base of the request being handled.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;

namespace Oblatix.ManicTime.Server.Links
{
    public class Uris : IUris
    {
        private readonly IHttpContextAccessor _httpContextAccessor;

        public Uris(IHttpContextAccessor httpContextAccessor)
        {
            _httpContextAccessor = httpContextAccessor;
        }

        public string Home => Build("/", QueryString.Empty);

        public string SetPassword(string token) => Build("/setPassword", QueryString.Create("token", token));

        private string Build(string path, QueryString query)
        {
            // The accessor's HttpContext belongs to a single request, so these members work only
            // while a request is being handled.
            var request = _httpContextAccessor.HttpContext.Request;
            return UriHelper.BuildAbsolute(request.Scheme, request.Host, request.PathBase, path, query);
        }
    }
}
