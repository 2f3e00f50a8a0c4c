/*
 * Signs in over HTTP to a RunningServer and checks the home route three ways. A user holding
 * AccessManager gets an HTML page whose script values embed the signed-in user, roles, settings
 * and flags. A signed-in user without the role gets 403, and missing or wrong credentials get a
 * Basic challenge. API clients get a links resource whose JSON shape depends on the version in the
 * Accept header.
 */
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Schema;
using Xunit;

namespace ManicTimeServer.Tests.Web
{
    public class HomeTests
    {
        [Theory, MemberData(nameof(TestServer.DatabaseTypes), MemberType = typeof(TestServer))]
        public async Task TheHomePageIsForSignedInUsersHoldingAccessManagerAndApiClientsGetTheirVersionsResource(string databaseType)
        {
            using var server = new RunningServer(databaseType: databaseType);
            // The role is stored in lowercase and the sign-in below uses ANN, yet the page shows
            // ann and AccessManager, so both names are matched regardless of case; the angle
            // brackets in the password must survive Basic encoding.
            await server.AddUserAsync("ann", "secret<1>", null, "accessmanager");
            await server.AddUserAsync("bob", "pw");
            // An empty timeline is stored so that the page reports timelinesPublished as true.
            await server.Resolve<ITimelineService>().AddChangesAsync(new Timeline { TimelineKey = "t1", PublishKey = "p1", Name = "t1", Schema = ChangeLogSchemas.Application, OwnerId = 1 }, new Change[0], null, null, false, CancellationToken.None);

            var page = await server.GetAsync("/", "ANN:secret<1>", "text/html");
            var html = await page.Content.ReadAsStringAsync();
            Assert.Equal(HttpStatusCode.OK, page.StatusCode);
            Assert.Contains("<base href=\"/\" />", html);
            Assert.Contains("manicTime.currentUser = \"ann\";", html);
            Assert.Contains("manicTime.roles = [\"AccessManager\"];", html);
            // No settings were saved, so these are defaults; firstDayOfWeek 1 is Monday in
            // DayOfWeek numbering.
            Assert.Contains("manicTime.settings = {\"mailingSettings\":null,\"activeTimeSettings\":null,\"setup\":null,\"customWorkTimeSettings\":[],\"firstDayOfWeek\":1,\"shiftDayStart\":0};", html);
            Assert.Contains("manicTime.timelinesPublished = true;", html);
            Assert.Contains("manicTime.isDemoMode = false;", html);
            Assert.Contains("manicTime.authenticationType = \"Basic\";", html);

            Assert.Equal(HttpStatusCode.Forbidden, (await server.GetAsync("/", "bob:pw")).StatusCode);
            // No header, a wrong password and an unknown user each get 401 with a Basic challenge.
            foreach (var credentials in new[] { null, "ann:wrong", "nobody:pw" })
            {
                var challenge = await server.GetAsync("/", credentials);
                Assert.Equal(HttpStatusCode.Unauthorized, challenge.StatusCode);
                Assert.StartsWith("Basic", challenge.Headers.WwwAuthenticate.ToString());
            }

            var v2 = await server.GetAsync("/", "bob:pw", "application/json; version=2");
            // Version 2 lists the links as an array of rel/href objects, while the unversioned
            // request below gets an object keyed by rel.
            Assert.Equal($"{{\"links\":[{{\"rel\":\"self\",\"href\":\"{server.Client.BaseAddress}\"}}]}}", await v2.Content.ReadAsStringAsync());
            var v3 = await server.GetAsync("/", "bob:pw", "application/json");
            Assert.Equal($"{{\"links\":{{\"self\":\"{server.Client.BaseAddress}\"}}}}", await v3.Content.ReadAsStringAsync());
        }
    }
}
