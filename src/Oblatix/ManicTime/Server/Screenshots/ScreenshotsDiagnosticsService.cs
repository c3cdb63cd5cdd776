using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Screenshots.Settings;

namespace Oblatix.ManicTime.Server.Screenshots;

/// <summary>
/// Screenshots are kept in a folder per user under the screenshots folder of the settings
/// (without one, "Screenshots" beside the program).
/// </summary>
public class ScreenshotsDiagnosticsService(GlobalAppSettings globalAppSettings)
{
    private string GetUserScreenshotsFolder(string userId)
        => Path.Combine(globalAppSettings.GetSnapshotForGlobalScope().GetScreenshotsSettings().Dir ??
                        Path.Combine(AppContext.BaseDirectory, "Screenshots"), userId);

    public Task DeleteScreenshotsForUserAsync(string userId, CancellationToken cancellationToken)
    {
        var folder = GetUserScreenshotsFolder(userId);
        if (Directory.Exists(folder))
            Directory.Delete(folder, true);
        return Task.CompletedTask;
    }
}
