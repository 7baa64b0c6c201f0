using System;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.ClientSettings.Dto;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Http;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.Setup
{
    [Route("ui-api/setup")]
    public class SetupController : Controller
    {
        private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;

        private readonly GlobalAppSettings _globalAppSettings;
        private readonly IUserDatabase _userDatabase;
        private readonly ILogger<SetupController> _logger;

        public SetupController(
            IAuthorizationTokenAccessor authorizationTokenAccessor,
            GlobalAppSettings globalAppSettings,
            IUserDatabase userDatabase,
            ILogger<SetupController> logger)
        {
            _authorizationTokenAccessor = authorizationTokenAccessor;
            _globalAppSettings = globalAppSettings;
            _userDatabase = userDatabase;
            _logger = logger;
        }

        [Authorize]
        [HttpGet("")]
        public DeploymentFileDto Get()
        {
            _authorizationTokenAccessor.Token.AssertAuthorized(Operation.CreateSetup);

            var existingContent = _globalAppSettings.GetSnapshot().GetDeploymentContent();
            // The content goes through DeploymentFileDtoHelper.Prepare with true here, whereas
            // checkUser passes false.
            DeploymentFileDtoHelper.Prepare(existingContent, true);
            return existingContent;
        }

        [Authorize]
        [HttpGet("checkUser")]
        public async Task<object> CheckUser(
            string clientUsername, string clientPassword, bool updateClientPassword, CancellationToken cancellationToken)
        {
            _authorizationTokenAccessor.Token.AssertAuthorized(Operation.CreateSetup);

            try
            {
                // A null or empty username is rejected before any lookup.
                if (string.IsNullOrEmpty(clientUsername))
                {
                    return ClientValidStatus.Invalid;
                }

                var appSettings = _globalAppSettings.GetSnapshot();
                if (appSettings.AuthenticationType() == "ManicTime")
                {
                    // The username is lowercased to form the lookup key, and no matching user
                    // means Invalid.
                    var users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey("ManicTime", clientUsername.ToLower()), cancellationToken);
                    if (users.Length == 0)
                    {
                        return ClientValidStatus.Invalid;
                    }

                    // A user counts only when LockSecret is null, and all locked matches give
                    // Locked. If more than one unlocked match exists, SingleOrDefault throws, and
                    // the catch below turns that into Invalid.
                    var user = users.SingleOrDefault(_ => _.LockSecret == null);
                    return user == null ? ClientValidStatus.Locked : ClientValidStatus.Valid;
                }

                var userWithDomain = clientUsername.Split('\\');

                if (userWithDomain.Length != 2)
                {
                    return ClientValidStatus.Invalid;
                }

                // When the password is not being changed, the password stored in the deployment
                // content is tested instead. It becomes null if no content or Server entry exists.
                if (!updateClientPassword)
                {
                    var deploymentContentExisting = _globalAppSettings.GetSnapshot().GetDeploymentContent();
                    DeploymentFileDtoHelper.Prepare(deploymentContentExisting, false);
                    clientPassword = deploymentContentExisting?.Server?.Password;
                }

                var validCredentials = CheckWindowsUser(userWithDomain[0], userWithDomain[1], clientPassword)
                    ? ClientValidStatus.Valid
                    : ClientValidStatus.Invalid;

                return validCredentials;
            }
            catch (Exception exception)
            {
                _logger.LogError(exception, "Error checking user {user}", clientUsername);
                return ClientValidStatus.Invalid;
            }
        }

        [Authorize]
        [HttpPost("")]
        public object Post(CancellationToken cancellationToken)
        {
            _authorizationTokenAccessor.Token.AssertAuthorized(Operation.CreateSetup);

            Response.ContentType = MediaTypes.ApplicationJson;
            // These headers make browsers save the response as ManicTimeTrackerSettings.json
            // instead of showing it.
            Response.Headers.Append("Content-Disposition", "attachment; filename=ManicTimeTrackerSettings.json");

            // With no stored content, a new DTO is used, and a missing Server section is created
            // so that Url can be set.
            var deploymentContent = _globalAppSettings.GetSnapshot().GetDeploymentContent() ?? new DeploymentFileDto();

            var server = deploymentContent.Server ?? (deploymentContent.Server = new ClientSettingsServerDto());
            if (server.Url == null)
            {
                server.Url = $"{Request.Scheme}://{Request.Host}";
            }

            deploymentContent._override = "forbid";

            // The JSON is indented, null properties are left out, and names are camelCased.
            return Json(deploymentContent, new JsonSerializerSettings
            {
                Formatting = Formatting.Indented,
                NullValueHandling = NullValueHandling.Ignore,
                ContractResolver = new CamelCasePropertyNamesContractResolver()
            });
        }

        [SupportedOSPlatform("windows")]
        private bool CheckWindowsUser(string domain, string username, string password)
        {
            // If the domain part equals this machine's name, ignoring case, local accounts are
            // checked; otherwise a domain is queried. Any exception, such as an unreachable
            // domain, gives false.
            var context = domain.EqualsIgnoringCase(Environment.MachineName) ? ContextType.Machine : ContextType.Domain;

            try
            {
                using var principalContext = new PrincipalContext(context, domain);
                var logonResult = principalContext.ValidateCredentials(username, password);
                return logonResult;
            }
            catch (Exception exception)
            {
                _logger.LogError(exception, "Error checking Windows user {user}", username);
                return false;
            }
        }
    }
}
