/*
 * Serves the admin screenshot settings: a GET that reads them and a POST that writes them, both
 * requiring the EditScreenshotsSettings permission. The GET takes a fresh snapshot from
 * GlobalAppSettings. The POST opens a global-scope updater, applies one change and commits it.
 * Under OpenIdConnect authentication the GET hides the folder and retention, and the POST changes
 * nothing.
 */
using System.ComponentModel.DataAnnotations;
using Oblatix.ManicTime.Shared.AppSettings;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.Screenshots.Settings;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.Screenshots;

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
        GlobalAppSettings globalAppSettings
    )
    {
        _authorizationTokenAccessor = authorizationTokenAccessor;
        _appSettingsSnapshot = appSettingsSnapshot;
        _globalAppSettings = globalAppSettings;
    }

    [HttpGet("")]
    public ScreenshotsSettingsViewModel GetScreenshotsSettings(CancellationToken cancellationToken)
    {
        var appSettingsSnapshot = _globalAppSettings.GetSnapshot();
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditScreenshotsSettings);

        var screenshotsSettings = appSettingsSnapshot.GetScreenshotsSettings();

        // With OpenIdConnect only the enabled flag is filled in; Dir and KeepDays keep their null
        // defaults.
        if (appSettingsSnapshot.AuthenticationType() == "OpenIdConnect")
        {
            return new ScreenshotsSettingsViewModel
            {
                Enabled = screenshotsSettings.Enabled,
            };
        }

        return new ScreenshotsSettingsViewModel
        {
            Enabled = screenshotsSettings.Enabled,
            KeepDays = screenshotsSettings.KeepDays,
            Dir = screenshotsSettings.Dir,
        };
    }

    [HttpPost("")]
    public async Task SaveScreenshotsSettings(bool screenshotsEnabled, string path, bool isPathDefault, int? daysLimitValue)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditScreenshotsSettings);

        // Under OpenIdConnect the request returns without writing, so the caller sees success with
        // no change; this check reads the injected snapshot rather than calling GetSnapshot as the
        // GET does.
        if (_appSettingsSnapshot.AuthenticationType() != "OpenIdConnect")
        {
            if (screenshotsEnabled)
            {
                using var updater = await _globalAppSettings.GetUpdaterForGlobalScopeAsync();

                // Enabling writes the whole screenshots section: a default path is stored as null,
                // and daysLimitValue is stored as given, null included.
                var newScreenshotsSettings = new ScreenshotsSettings(
                    true,
                    isPathDefault ? null : path,
                    null,
                    daysLimitValue,
                    true);

                updater.SetScreenshotsSettings(newScreenshotsSettings);

                await updater.CommitAsync();
            }
            else
            {
                // Disabling sets only the enabled flag, so path, isPathDefault and daysLimitValue
                // are ignored on this branch.
                using var updater = await _globalAppSettings.GetUpdaterForGlobalScopeAsync();
                updater.SetScreenshotsEnabled(screenshotsEnabled);
                await updater.CommitAsync();
            }
        }
    }
}

public class ScreenshotsSettingsViewModel
{
    public bool Enabled { get; set; }
    public string? Dir { get; set; }
    public int? KeepDays { get; set; }
}
