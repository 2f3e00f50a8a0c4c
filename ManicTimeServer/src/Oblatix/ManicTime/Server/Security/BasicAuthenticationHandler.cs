/*
 * Signs in a request that carries an Authorization header with the Basic scheme. The handler
 * decodes the Base64 "name:password" pair, finds the user in the user cache, and checks the
 * password with the password hasher. On success it stores the user in the per-request
 * RequestStore, where the Authorizer reads roles, and returns a ticket with a single name claim.
 * The challenge adds a WWW-Authenticate header so that clients ask for credentials.
 */
using System;
using System.Linq;
using System.Net.Http.Headers;
using System.Security.Claims;
using System.Text;
using System.Text.Encodings.Web;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Oblatix.ManicTime.Server.Host;
using Shared.Storage.Users;
using Shared.Storage.Users.Caching;

namespace Oblatix.ManicTime.Server.Security
{
    /// <summary>
    /// HTTP Basic sign-in: the user name (case-insensitive) and password are checked against the
    /// password hash of a user of the core store, who becomes the request's user.
    /// </summary>
    public class BasicAuthenticationHandler : AuthenticationHandler<AuthenticationSchemeOptions>
    {
        public const string SchemeName = "Basic";

        private readonly UserCache _userCache;
        private readonly IPasswordHasher<ServerUser> _passwordHasher;
        private readonly RequestStore _requestStore;

        public BasicAuthenticationHandler(IOptionsMonitor<AuthenticationSchemeOptions> options, ILoggerFactory logger, UrlEncoder encoder,
            UserCache userCache, IPasswordHasher<ServerUser> passwordHasher, RequestStore requestStore)
            : base(options, logger, encoder)
        {
            _userCache = userCache;
            _passwordHasher = passwordHasher;
            _requestStore = requestStore;
        }

        protected override Task<AuthenticateResult> HandleAuthenticateAsync()
        {
            // A missing header or another scheme yields NoResult instead of Fail, so the request
            // simply stays anonymous.
            if (!AuthenticationHeaderValue.TryParse(Request.Headers.Authorization, out var header) || !SchemeName.Equals(header.Scheme, StringComparison.OrdinalIgnoreCase))
                return Task.FromResult(AuthenticateResult.NoResult());

            string[] credentials;
            try
            {
                // Splitting into at most two parts keeps colons inside the password, so
                // "ann:pa:ss" gives "ann" and "pa:ss". Text with no colon gives one part and is
                // rejected below.
                credentials = Encoding.UTF8.GetString(Convert.FromBase64String(header.Parameter ?? string.Empty)).Split(':', 2);
            }
            catch (FormatException)
            {
                return Task.FromResult(AuthenticateResult.Fail("The credentials are not Base64."));
            }

            // The name match ignores case. The first matching user in the cache is taken.
            var user = _userCache.Users.FirstOrDefault(u => string.Equals(u.Username, credentials[0], StringComparison.OrdinalIgnoreCase));
            // A user with no stored hash can never sign in. A result of SuccessRehashNeeded is not
            // Failed, so it counts as a success.
            if (user?.PasswordHash == null || credentials.Length < 2
                || _passwordHasher.VerifyHashedPassword(user, user.PasswordHash, credentials[1]) == PasswordVerificationResult.Failed)
                return Task.FromResult(AuthenticateResult.Fail("Wrong user name or password."));

            // The user must be stored before the ticket is returned, because authorization checks
            // read roles from RequestStore.
            _requestStore.User = user;
            var identity = new ClaimsIdentity(new[] { new Claim(ClaimTypes.Name, user.Username) }, Scheme.Name);
            return Task.FromResult(AuthenticateResult.Success(new AuthenticationTicket(new ClaimsPrincipal(identity), Scheme.Name)));
        }

        protected override Task HandleChallengeAsync(AuthenticationProperties properties)
        {
            // The header is set before the base challenge writes the 401 response.
            Response.Headers.WWWAuthenticate = "Basic realm=\"Server\", charset=\"UTF-8\"";
            return base.HandleChallengeAsync(properties);
        }
    }
}
