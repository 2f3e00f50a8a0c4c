/*
 * Serves the root route. A browser request gets the Home page, built from trimmed server settings,
 * the current user, that user's authorized operations and a few flags. An API request gets a home
 * resource built from the URI provider, in the version 2 or version 3 shape. Index requires an
 * authenticated user through the Authorize attribute.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.Handlers.Api;
using Oblatix.ManicTime.Server.Host;
using Oblatix.ManicTime.Server.Links;
using Oblatix.ManicTime.Server.Resources;
using Oblatix.ManicTime.Server.Resources.V3;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Serialization.Json;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Server.Web;
using Oblatix.ManicTime.Shared;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Shared.Storage.Reporting.CommonQueries;

namespace ManicTimeServer.Controllers
{
    /// <summary>
    /// View model for the Home page; Settings and TimelinesPublished hold JSON text rather than
    /// objects.
    /// </summary>
    public class HomeModel
    {
        public string MainCss { get; set; }
        public string CurrentUser { get; set; }
        public Operation[] Roles { get; set; }
        public string[] JsFileNames { get; set; }
        public string Settings { get; set; }
        public string TimelinesPublished { get; set; }
        public bool IsDemoMode { get; set; }
        public string AuthenticationType { get; set; }
    }

    [Route("")]
    public class HomeController : Controller
    {
        private readonly IWebRequest _request;
        private readonly IServerSettingsService _settingsService;
        private readonly CommonReportingQueries _commonReportingQueries;
        private readonly IGlobalAppSettingsSnapshot _appSettingsSnapshot;
        private readonly IUris _uris;
        private readonly RequestStore _requestStore;
        private readonly IAuthorizer _authorizer;

        public HomeController(
            IWebRequest request,
            IServerSettingsService settingsService,
            CommonReportingQueries commonReportingQueries,
            IGlobalAppSettingsSnapshot appSettingsSnapshot,
            IUris uris,
            RequestStore requestStore,
            IAuthorizer authorizer
        )
        {
            _request = request;
            _settingsService = settingsService;
            _commonReportingQueries = commonReportingQueries;
            _appSettingsSnapshot = appSettingsSnapshot;
            _uris = uris;
            _requestStore = requestStore;
            _authorizer = authorizer;
        }

        [Authorize]
        public async Task<IActionResult> Index()
        {
            // Requests that ApiHelper does not class as API calls get the HTML page; all others
            // fall through to the resources returned below.
            if (!ApiHelper.IsApiRequest(HttpContext.Request))
            {
                var serverSettings = await _settingsService.GetAsync(CancellationToken.None);
                // A copy of the settings with the mailing, active time and setup sections set to
                // null, so those sections carry no values in the JSON placed in the page.
                var settings = new ServerSettings(serverSettings)
                {
                    MailingSettings = null,
                    ActiveTimeSettings = null,
                    Setup = null
                };

                // CurrentUser falls back to the username when the display name is null or empty;
                // TimelinesPublished is the JSON text true when at least one timeline exists,
                // otherwise false.
                var model = new HomeModel {
                    CurrentUser = string.IsNullOrEmpty(_requestStore.User.DisplayName) ? _requestStore.User.Username : _requestStore.User.DisplayName,
                    Roles = await _authorizer.GetAuthorizedOperationsAsync(CancellationToken.None),
                    Settings = JsonSerializer.Serialize(settings),
                    TimelinesPublished = JsonSerializer.Serialize((await _commonReportingQueries.GetAllTimelinesAsync(CancellationToken.None)).Any()),
                    IsDemoMode = _appSettingsSnapshot.DemoEnabled(),
                    AuthenticationType = _appSettingsSnapshot.AuthenticationType()
                };

                // The page is for the users who hold AccessManager; everyone else gets 403.
                var isAdministrator = await _authorizer.IsAuthorizedAsync(Operation.AccessManager, CancellationToken.None);
                if (!isAdministrator)
                {
                    return new StatusCodeResult(403);
                }

                return View("Home", model);
            }

            // API version 2 gets HomeResource; any other version gets V3HomeResource.
            if (_request.ApiVersion == 2)
            {
                return new ObjectResult(HomeResource.Create(_uris));
            }

            return new ObjectResult(V3HomeResource.Create(_uris));
        }
    }
}
