/*
 * Serves screenshot settings to the admin UI at ui-api/screenshotsSettings: the GET reads them
 * from a global settings snapshot, and the POST writes them through a global-scope updater that
 * must be committed. Both actions require the EditScreenshotsSettings operation. Both also branch
 * on the authentication type, which narrows what is shown or saved under OpenIdConnect.
 */
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Screenshots.Settings;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.Screenshots
{
    [Route("ui-api/screenshotsSettings")]
    [Authorize]
    public class ScreenshotsSettingsController : Controller
    {
        private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
        private readonly IGlobalAppSettingsSnapshot _appSettingsSnapshot;
        private readonly GlobalAppSettings _globalAppSettings;

        public ScreenshotsSettingsController(
            IAuthorizationTokenAccessor authorizationTokenAccessor,
            IGlobalAppSettingsSnapshot appSettingsSnapshot,
            GlobalAppSettings globalAppSettings)
        {
            _authorizationTokenAccessor = authorizationTokenAccessor;
            _appSettingsSnapshot = appSettingsSnapshot;
            _globalAppSettings = globalAppSettings;
        }

        [HttpGet("")]
        public ScreenshotsSettingsViewModel GetScreenshotsSettings(CancellationToken cancellationToken)
        {
            var appSettings = _globalAppSettings.GetSnapshot();
            
            _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditScreenshotsSettings);
            
            var screenshotsSettings = appSettings.GetScreenshotsSettings();
            // For any authentication type other than OpenIdConnect, the full settings are
            // returned. Under OpenIdConnect only Enabled is filled, so Dir and KeepDays stay null.
            if (appSettings.AuthenticationType() != "OpenIdConnect")
            {
                return new ScreenshotsSettingsViewModel
                {
                    Enabled = screenshotsSettings.Enabled,
                    KeepDays = screenshotsSettings.KeepDays,
                    Dir = screenshotsSettings.Dir
                };
            }
            return new ScreenshotsSettingsViewModel { Enabled = screenshotsSettings.Enabled };
        }

        [HttpPost]
        public async Task SaveScreenshotsSettings(
            bool screenshotsEnabled, 
            string path, 
            bool isPathDefault,
            int? daysLimitValue
            )
        {
            _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditScreenshotsSettings);
            
            // The authentication type comes from the injected snapshot, not from a fresh
            // GetSnapshot call. Under OpenIdConnect the action returns without writing anything.
            if (_appSettingsSnapshot.AuthenticationType() != "OpenIdConnect")
            {

                if (screenshotsEnabled)
                {
                    // The action takes no token, so CancellationToken.None is used for both the
                    // updater and the commit. The using declaration disposes the updater when the
                    // branch ends.
                    using var updater = await _globalAppSettings.GetUpdaterForGlobalScopeAsync(CancellationToken.None);
                    // Enabling replaces the whole settings object. When isPathDefault is true, the
                    // path is stored as null and any posted path is dropped. daysLimitValue passes
                    // through unchanged, including null.
                    updater.SetScreenshotsSettings(new ScreenshotsSettings(true, isPathDefault ? null : path, null, daysLimitValue, true));
                    await updater.CommitAsync(CancellationToken.None);
                }
                else
                {
                    using var updater = await _globalAppSettings.GetUpdaterForGlobalScopeAsync(CancellationToken.None);
                    // Disabling sets only the enabled flag, so no path or day limit is passed.
                    updater.SetScreenshotsEnabled(screenshotsEnabled);
                    await updater.CommitAsync(CancellationToken.None);
                }
            }
        }
    }
}
