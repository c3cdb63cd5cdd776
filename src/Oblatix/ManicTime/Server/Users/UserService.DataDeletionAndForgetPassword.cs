/*
 * Handles three user-service tasks: removing a user's custom work-time entries from app settings,
 * deleting the timelines that user owns, and recording a password-reset request. Work-time entries
 * are read and written through one settings updater, which is committed only when something was
 * removed. The reset path looks up the user by type and key, skips locked users, and saves the
 * user with the reset secret encrypted.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
    private async Task DeleteWorkTimeSettingsAsync(int userId, CancellationToken cancellationToken)
    {
        var snapshot = _globalAppSettings.GetSnapshot(null, false);

        // Which updater is used depends on the authentication type and the multitenancy flag; it
        // is acquired without the caller's token and disposed when the method ends.
        using var updater =
            snapshot.AuthenticationType() == "OpenIdConnect" && snapshot.MultitenancyEnabled()
                ? await _globalAppSettings.GetUpdaterAsync(CancellationToken.None)
                : await _globalAppSettings.GetUpdaterForGlobalScopeAsync(CancellationToken.None);

        var customWorkTimes = updater.GetWorkTimeCustomWorkTime();
        var userWorkTimes = customWorkTimes.Where(x => x.UserId == userId).ToArray();
        // With no entries for this user, nothing is written or committed.
        if (!userWorkTimes.Any())
        {
            return;
        }

        customWorkTimes.RemoveRange(userWorkTimes);
        updater.SetWorkTimeCustomWorkTime(customWorkTimes);
        await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
    }

    private async Task DeleteTimelinesAsync(int userId, CancellationToken cancellationToken)
    {
        var timelines = await _timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false);

        // Timelines are deleted one after another, each tagged with the "DeleteUser" reason.
        foreach (var timeline in timelines.Where(x => x.OwnerId == userId))
        {
            await _timelineService.DeleteTimelineAsync(timeline.TimelineKey, "DeleteUser", null, cancellationToken)
                .ConfigureAwait(false);
        }
    }

    public async Task<ServerUser?> ForgetPasswordAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task("UserService.ForgetPasswordAsync");

        // A reset needs both the secret and its date.
        if (string.IsNullOrEmpty(manicTimeUser.PasswordResetSecret) || manicTimeUser.PasswordResetDate == null)
        {
            throw new ArgumentException("ForgetPassword arguments are missing.");
        }

        var users = await _userDatabase.GetAsync(
            UserDatabaseQuery.All.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey), cancellationToken).ConfigureAwait(false);

        // More than one matching user makes SingleOrDefault throw; none gives null.
        var user = users.SingleOrDefault();
        // An unknown user or one with a lock secret gets null, and nothing is saved.
        if (user == null || !string.IsNullOrEmpty(user.LockSecret))
        {
            return null;
        }

        var serverUser = user.ForgetPassword(TripleDesCipher.Encrypt(manicTimeUser.PasswordResetSecret), manicTimeUser.PasswordResetDate.Value);
        serverUser = await _userDatabase.SaveAsync(serverUser, cancellationToken).ConfigureAwait(false);

        return serverUser;
    }
}
