/*
 * Resolves the licence stored in the global client settings into LicenseLimits, and clears the
 * licensing entry from one user's client settings.
 */
using System;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.ClientSettings;
using Oblatix.ManicTime.Server.ClientSettings.Dto;
using Oblatix.ManicTime.Shared.AppSettings;

internal class LicenseService(GlobalAppSettings globalAppSettings, LicenseValidator licenseKeyReader)
{
	public LicenseLimits? GetLicense()
	{
		var settingsDto = globalAppSettings
			.GetSnapshotForGlobalScope()
			.GetClientSettings()
			.DeserializeGlobal();

		var licensing = settingsDto?.Licensing;

		// A missing licensing section throws, while an unparsable or unverified key returns null.
		ArgumentNullException.ThrowIfNull(licensing);

		var licenseKeyInfo = LicenseKey.Parse(licensing?.License);
		if (licenseKeyInfo == null)
		{
			return null;
		}

		if (licenseKeyInfo.Kind == LicenseKind.NotSet)
		{
			return LicenseLimits.NotSetLicense;
		}

		// Parse builds Active keys only from two split parts, so neither value is null here.
		var emailLicense = licenseKeyReader.GetLicenseInfo(licenseKeyInfo.Key!, licenseKeyInfo.Checksum!);
		if (emailLicense == null)
		{
			return null;
		}

		return new LicenseLimits(licenseKeyInfo, emailLicense);
	}

	/// <summary>
	/// Removes the licence attached to a user: the Licensing entry of the user's own client settings.
	/// </summary>
	public async Task DetachLicenseAsync(int userId)
	{
		// The updater is disposed at the end of the scope, and changes persist only through
		// CommitAsync.
		using var updater = await globalAppSettings.GetUpdaterAsync([SettingsScopes.User(userId)], null);
		var settings = updater.GetClientSettings();
		if (settings.Global == null)
		{
			return;
		}

		// Only the Licensing property becomes null; the other global settings are serialized back
		// unchanged.
		updater.SetClientSettings(settings with
		{
			Global = new DynamicSettings(settings.Global).Update(nameof(ClientSettingsGlobalDto.Licensing), null).Serialize(),
		});
		await updater.CommitAsync();
	}
}
