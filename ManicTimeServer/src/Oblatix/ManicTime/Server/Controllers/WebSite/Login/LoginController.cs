/*
 * Password reset in two steps tied together by PasswordTokenDatabase. A POST to resetPassword
 * looks up the user by name, stores a new token for its UserId and mails a setPassword link built
 * from that token. The GET and POST setPassword actions turn the token back into the user. The
 * POST deletes the token before saving the new hash, so one mailed link sets one password. Both
 * reset actions read the mailing settings on each request.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Oblatix.ManicTime.Server.Controllers.WebSite.Login.Model;
using Oblatix.ManicTime.Server.Links;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Serialization.Json;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Shared;
using Shared.Storage.Users;
using Shared.Storage.Users.Caching;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Login
{
    /// <summary>
    /// The reset-password page mails a user a link to the set-password page, whose one-time token
    /// lets the user store a new password.
    /// </summary>
    public class LoginController : Controller
    {
        /// <summary>
        /// setPasswordType of a page opened from a reset mail, the only kind of token made here.
        /// </summary>
        public const int ResetSetPasswordType = 1;

        private readonly IServerSettingsService _settingsService;
        private readonly IUserDatabase _userDatabase;
        private readonly UserCache _userCache;
        private readonly PasswordTokenDatabase _tokens;
        private readonly IPasswordHasher<ServerUser> _passwordHasher;
        private readonly IUris _uris;
        private readonly IGlobalAppSettingsSnapshot _appSettingsSnapshot;

        public LoginController(IServerSettingsService settingsService, IUserDatabase userDatabase, UserCache userCache, PasswordTokenDatabase tokens,
            IPasswordHasher<ServerUser> passwordHasher, IUris uris, IGlobalAppSettingsSnapshot appSettingsSnapshot)
        {
            _settingsService = settingsService;
            _userDatabase = userDatabase;
            _userCache = userCache;
            _tokens = tokens;
            _passwordHasher = passwordHasher;
            _uris = uris;
            _appSettingsSnapshot = appSettingsSnapshot;
        }

        [HttpGet("resetPassword")]
        public async Task<IActionResult> ResetPassword(CancellationToken cancellationToken)
        {
            // Null settings, and Enabled false or null, all become false, serialized to the JSON
            // text the page reads.
            var mailingSettings = (await _settingsService.GetAsync(cancellationToken)).MailingSettings;
            return View("ResetPassword", new ResetPasswordHomeModel { MailingEnabled = JsonSerializer.Serialize(mailingSettings?.Enabled == true) });
        }

        /// <summary>
        /// Mails the user a link with a fresh token; 403 when mailing is off, 404 for a user
        /// without a mail address.
        /// </summary>
        [HttpPost("resetPassword")]
        public async Task<IActionResult> ResetPassword(string username, CancellationToken cancellationToken)
        {
            var mailingSettings = (await _settingsService.GetAsync(cancellationToken)).MailingSettings;
            if (mailingSettings?.Enabled != true)
                return new StatusCodeResult(403);

            // Looks in the user cache, not the database, matching the name without regard to case;
            // the first match wins.
            var user = _userCache.Users.FirstOrDefault(u => string.Equals(u.Username, username, StringComparison.OrdinalIgnoreCase));
            // An unknown name and a user without a mail address both give 404, and no token is
            // made.
            if (user?.Email == null)
                return NotFound();

            // The token is stored before the message is built, since the link in the mail carries
            // it.
            var token = await _tokens.CreateAsync(user.UserId, cancellationToken);
            using (var client = new SmtpClient(mailingSettings.Server, mailingSettings.Port) { EnableSsl = mailingSettings.EnableSsl })
            using (var message = new MailMessage(mailingSettings.FromAddress, user.Email, "Reset password", $"To set a new password, open {_uris.SetPassword(token)}"))
            {
                // Credentials are set only when a username is configured; otherwise the client
                // sends without them.
                if (mailingSettings.Username != null)
                    client.Credentials = new NetworkCredential(mailingSettings.Username, mailingSettings.Password);
                await client.SendMailAsync(message, cancellationToken);
            }
            return Ok();
        }

        [HttpGet("setPassword")]
        public async Task<IActionResult> SetPassword(string token, CancellationToken cancellationToken)
        {
            // An unknown token gives 403 without rendering the page.
            var user = await GetTokenUserAsync(token, cancellationToken);
            if (user == null)
                return new StatusCodeResult(403);

            return View("SetPassword", new SetPasswordHomeModel
            {
                Username = user.Username,
                UserDisplayName = user.DisplayName,
                SetPasswordType = ResetSetPasswordType,
                AuthenticationType = _appSettingsSnapshot.AuthenticationType()
            });
        }

        /// <summary>
        /// Stores the password's hash and uses up the token; 403 for a wrong or used token, 400 for
        /// an empty password, which leaves the token as it is.
        /// </summary>
        [HttpPost("setPassword")]
        public async Task<IActionResult> SetPassword(string token, string password, CancellationToken cancellationToken)
        {
            var user = await GetTokenUserAsync(token, cancellationToken);
            if (user == null)
                return new StatusCodeResult(403);
            // The empty-password check comes before the delete, so a 400 leaves the token usable
            // for another try.
            if (string.IsNullOrEmpty(password))
                return BadRequest();
            // The token is used up before the hash is saved; when DeleteAsync returns false,
            // nothing is saved.
            if (!await _tokens.DeleteAsync(token, cancellationToken))
                return new StatusCodeResult(403);

            // The hasher gets the user as its context, and the result replaces the stored hash
            // before the whole user is saved.
            user.PasswordHash = _passwordHasher.HashPassword(user, password);
            await _userDatabase.SaveUserAsync(user, cancellationToken);
            return Ok();
        }

        private async Task<ServerUser> GetTokenUserAsync(string token, CancellationToken cancellationToken)
        {
            var passwordToken = await _tokens.GetAsync(token, cancellationToken);
            // A token whose user no longer exists also yields null, and so 403 in both setPassword
            // actions.
            return passwordToken == null ? null : (await _userDatabase.GetUsersAsync(cancellationToken, passwordToken.UserId)).SingleOrDefault();
        }
    }
}
