/*
 * Drives the password-reset flow end to end against a RunningServer, with a netDumbster SMTP
 * server listening on a free port. A reset request mails a link, the link's page and form set a
 * new password, and after that the link stops working. The second test saves mailing as disabled
 * and expects the reset request to be refused with no mail sent. StartAsync stores a user without
 * a password and saves mailing settings aimed at the SMTP server before any request is made.
 */
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using netDumbster.smtp;
using Oblatix.ManicTime.Server.Settings;
using Xunit;

namespace ManicTimeServer.Tests.Web
{
    public class PasswordTests
    {
        [Theory, MemberData(nameof(TestServer.DatabaseTypes), MemberType = typeof(TestServer))]
        public async Task AResetMailLinksToTheSetPasswordPageWhoseFormSetsThePasswordSignInChecksOnce(string databaseType)
        {
            // The SMTP server is declared first, so it is disposed after the web server that sends
            // to it.
            using var smtp = SimpleSmtpServer.Start(ServerProcess.FreePort());
            using var server = await StartAsync(smtp, true, databaseType);

            Assert.Contains("var mailingEnabled =true;", await server.Client.GetStringAsync("/resetPassword"));
            // ANN matches the stored ann, while an unknown name gets 404 and sends nothing, which
            // is why exactly one mail arrives.
            Assert.Equal(HttpStatusCode.OK, (await Post(server, "/resetPassword", "username", "ANN")).StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, (await Post(server, "/resetPassword", "username", "nobody")).StatusCode);

            var mail = Assert.Single(smtp.ReceivedEmail);
            Assert.Equal("ann@example.test", mail.ToAddresses[0].Address);
            // Takes the first run of characters starting with http up to whitespace; it is an
            // absolute URL, so it overrides the client's base address.
            var link = Regex.Match(mail.MessageParts[0].BodyData, @"http\S+").Value;
            var page = await server.Client.GetStringAsync(link);
            Assert.Contains("username: 'ann',", page);
            Assert.Contains("var setPasswordType = 1;", page);
            // An empty password is refused with 400 and leaves the link usable for the next post.
            Assert.Equal(HttpStatusCode.BadRequest, (await Post(server, link, "password", "")).StatusCode);
            Assert.Equal(HttpStatusCode.OK, (await Post(server, link, "password", "new pw")).StatusCode);
            Assert.Equal(HttpStatusCode.OK, (await server.GetAsync("/", "ann:new pw")).StatusCode);

            // After one successful set the link is spent: posting to it or opening it again, or
            // opening /setPassword with no link, gets 403, and the refused password does not sign
            // in.
            Assert.Equal(HttpStatusCode.Forbidden, (await Post(server, link, "password", "again")).StatusCode);
            Assert.Equal(HttpStatusCode.Forbidden, (await server.Client.GetAsync(link)).StatusCode);
            Assert.Equal(HttpStatusCode.Forbidden, (await server.Client.GetAsync("/setPassword")).StatusCode);
            Assert.Equal(HttpStatusCode.Unauthorized, (await server.GetAsync("/", "ann:again")).StatusCode);
        }

        [Fact]
        public async Task WithMailingOffThePageSaysSoAndNoMailIsSent()
        {
            using var smtp = SimpleSmtpServer.Start(ServerProcess.FreePort());
            using var server = await StartAsync(smtp, false);

            Assert.Contains("var mailingEnabled =false;", await server.Client.GetStringAsync("/resetPassword"));
            Assert.Equal(HttpStatusCode.Forbidden, (await Post(server, "/resetPassword", "username", "ann")).StatusCode);
            // With mailing off the reset request gets 403, and the SMTP server receives nothing.
            Assert.Equal(0, smtp.ReceivedEmailCount);
        }

        private static async Task<RunningServer> StartAsync(SimpleSmtpServer smtp, bool mailingEnabled, string databaseType = "SQLite")
        {
            var server = new RunningServer(databaseType: databaseType);
            // ann starts with no password hash, so the reset link is the only way this test gives
            // her a password.
            await server.AddUserAsync("ann", null, "ann@example.test", "AccessManager");
            await server.Resolve<IServerSettingsService>().SaveAsync(new ServerSettings
            {
                MailingSettings = new ServerMailingSettings { Enabled = mailingEnabled, Server = "127.0.0.1", Port = smtp.Configuration.Port, FromAddress = "server@example.test" }
            }, CancellationToken.None);
            return server;
        }

        private static Task<HttpResponseMessage> Post(RunningServer server, string url, string name, string value)
        {
            // Sends a single field as application/x-www-form-urlencoded.
            return server.Client.PostAsync(url, new FormUrlEncodedContent(new Dictionary<string, string> { [name] = value }));
        }
    }
}
