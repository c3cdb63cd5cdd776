/*
 * Stores a license key in the global client settings. An active key is first checked against the
 * license validator, and any other kind skips that check. The key is then formatted into a
 * licensing DTO and passed to DeploymentFileProcessor.Process. Last, it is written into the Global
 * section and committed through a global-scope settings updater.
 */
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.ClientSettings.Dto;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;

internal class LicenseSettingsUpdater
{
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly LicenseValidator _licenseValidator;

    public LicenseSettingsUpdater(GlobalAppSettings globalAppSettings, LicenseValidator licenseValidator)
    {
        _globalAppSettings = globalAppSettings;
        _licenseValidator = licenseValidator;
    }

    public async Task UpdateLicenseAsync(LicenseKey license, CancellationToken cancellationToken = default)
    {
        // An active key whose key and checksum yield no license info throws here, before any
        // settings are read or written.
        if (license.Kind == LicenseKind.Active)
        {
            var details = _licenseValidator.GetLicenseInfo(license.Key, license.Checksum);
            if (details == null)
            {
                throw new InvalidOperationException("Unable to find service to set settings ");
            }
        }
        var dto = new ClientSettingsLicensingDto { License = license.Format() };
        DeploymentFileProcessor.Process(dto);

        // The updater is disposed when the method ends, so CommitAsync must run inside this scope;
        // an exception before the commit leaves nothing committed.
        using var globalAppSettingsUpdater = await _globalAppSettings.GetUpdaterForGlobalScopeAsync(cancellationToken).ConfigureAwait(false);
        var settings = globalAppSettingsUpdater.GetClientSettings();
        // The record copy replaces only Global, keeping all other client settings; Global is
        // rebuilt from its current value with the Licensing member set to the new DTO, then
        // serialized back.
        globalAppSettingsUpdater.SetClientSettings(settings with
        {
            Global = new DynamicSettings(settings.Global)
                .Update(nameof(ClientSettingsGlobalDto.Licensing), dto)
                .Serialize(),
        });
        
        await globalAppSettingsUpdater.CommitAsync(cancellationToken).ConfigureAwait(false);
    }
}
