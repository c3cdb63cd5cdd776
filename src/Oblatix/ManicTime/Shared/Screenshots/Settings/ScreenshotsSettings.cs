using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Shared.Screenshots.Settings;

/// <summary>
/// Where screenshots are kept (null: the default folder) and for how long.
/// </summary>
public record ScreenshotsSettings(bool Enabled, string Dir, int? MaxSizeMegabytes, int? KeepDays, bool DeleteExpired);

public static class ScreenshotsSettingsExtensions
{
    private const string RootKey = "screenshots";

    /// <summary>
    /// A missing setting reads as disabled, with every other value null or false.
    /// </summary>
    public static ScreenshotsSettings GetScreenshotsSettings(this IGlobalAppSettingsSnapshot snapshot)
        => snapshot.Get<ScreenshotsSettings>(RootKey) ?? new ScreenshotsSettings(false, null, null, null, false);

    public static void SetScreenshotsSettings(this GlobalAppSettings.Updater updater, ScreenshotsSettings settings)
        => updater.Set(RootKey, settings);

    /// <summary>
    /// Changes only Enabled; the other screenshot settings are kept.
    /// </summary>
    public static void SetScreenshotsEnabled(this GlobalAppSettings.Updater updater, bool enabled)
        => updater.SetScreenshotsSettings(updater.GetScreenshotsSettings() with { Enabled = enabled });
}
