/*
 * Serves the admin license settings API: reading the stored license, checking a name and key
 * without saving them, and saving either a license or a trial choice. Each action first checks the
 * caller's token for EditSettings. Get answers null and Check answers an empty result when that
 * check fails, while Post calls AssertAuthorized. Reading goes through LicenseService, checking
 * through LicenseValidator and saving through LicenseSettingsUpdater, all three taken from the
 * service provider.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Security;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.License.Infralution;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.License;

[Route("ui-api/license")]
public class LicenseController : Controller
{
    private readonly LicenseValidator _licenseDataProvider;
    private readonly LicenseService _licenseReader;
    private readonly LicenseSettingsUpdater _licenseWriter;
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;

    public LicenseController(
        IServiceProvider serviceProvider,
        IAuthorizationTokenAccessor authorizationTokenAccessor)
    {
        // GetRequiredService throws when a type is not registered, so a missing registration makes
        // building the controller fail before any action runs.
        _licenseDataProvider = serviceProvider.GetRequiredService<LicenseValidator>();
        _licenseReader = serviceProvider.GetRequiredService<LicenseService>();
        _licenseWriter = serviceProvider.GetRequiredService<LicenseSettingsUpdater>();
        _authorizationTokenAccessor = authorizationTokenAccessor;
    }

    [Authorize]
    [HttpGet]
    public LicenseViewModel? Get()
    {
        if (!_authorizationTokenAccessor.Token.IsAuthorized(Operation.EditSettings))
        {
            return null;
        }
        
        var license = _licenseReader.GetLicense();
        if (license == null)
        {
            return null;
        }
        
        // A license whose id kind is NotSet is reported as a trial, carrying only its seat count.
        if (license.LicenseId.Kind == LicenseKind.NotSet)
        {
            return new LicenseViewModel
            {
                LicenseType = "trial",
                Quantity = license.LicenseInfo.SeatCount,
            };
        }
        
        // The fields map across: the id key goes to LicenseName, the checksum to LicenseKey and
        // the edition to LicenseKeyHash. ExpiresOn becomes a DateTime at the start of that day
        // through TimeOnly.MinValue.
        return new LicenseViewModel
        {
            LicenseType = "license",
            LicenseName = license.LicenseId.Key,
            LicenseKey = license.LicenseId.Checksum,
            FreeUpgradeExpirationDate = license.LicenseInfo.ExpiresOn?.ToDateTime(TimeOnly.MinValue),
            Quantity = license.LicenseInfo.SeatCount,
            LicenseKeyHash = license.LicenseInfo.Edition,
        };
    }
    
    [Authorize]
    [HttpGet("check")]
    public LicenseCheckResult Check(string? licenseName, string? licenseKey)
    {
        if (!_authorizationTokenAccessor.Token.IsAuthorized(Operation.EditSettings))
        {
            return LicenseCheckResult.Null;
        }
        
        try
        {
            // Both inputs are trimmed first, so spaces pasted around a name or key do not cause a
            // mismatch, and a null input stays null.
            var info = _licenseDataProvider.GetLicenseInfo(licenseName?.Trim(), licenseKey?.Trim());
            if (info == null)
            {
                return LicenseCheckResult.InvalidLicenseKey;
            }
            
            // A key that validates but describes a trial is reported as Expired rather than being
            // accepted.
            if (info.IsTrial)
            {
                return LicenseCheckResult.Expired;
            }
            
            // Success carries a null ErrorMessage, and that null is what marks a usable key.
            return new LicenseCheckResult(null, info.ExpiresOn?.ToDateTime(TimeOnly.MinValue), info.SeatCount);
        }
        catch (SHA1EncryptionNotSupportedException)
        {
            // This exception from validation is turned into its own result code instead of
            // reaching the caller as an error.
            return LicenseCheckResult.SHA1NotSupported;
        }
    }

    [Authorize]
    [HttpPost]
    public async Task Post([FromBody] LicensePostViewModel viewModel, CancellationToken cancellationToken)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditSettings);
        
        // A LicenseType other than "license" or "trial" is ignored and nothing is stored.
        if (viewModel.LicenseType != "license" && viewModel.LicenseType != "trial")
        {
            return;
        }
        
        // Choosing trial stores LicenseKey.Empty in place of any saved key.
        var license = viewModel.LicenseType == "license"
            ? LicenseKey.Create(viewModel.LicenseName, viewModel.LicenseKey)
            : LicenseKey.Empty;
        await _licenseWriter.UpdateLicenseAsync(license, cancellationToken);
    }
}
