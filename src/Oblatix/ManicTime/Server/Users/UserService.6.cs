using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Extensions;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.TimeProviders;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
    public async Task<bool> IsAnyoneLoggedInAsync(CancellationToken cancellationToken = default)
    {
        var license = _licenseReader.Read();

        var users = await _userDatabase.GetAsync(UserDatabaseQuery.All with { IncludeArchived = false }, cancellationToken).ConfigureAwait(false);
        return users.Length < (license?.Limits.MaxUserCount ?? 1);
    }

    public async Task<ServerUser> LockUserAsync(IUserSource user, CancellationToken cancellationToken = default)
    {
        using var _ = Profiler.Task("UserService.LockUserAsync");

        var mtUser = (ManicTimeUser)user;
        if (string.IsNullOrEmpty(mtUser.LockSecret))
        {
            throw new ArgumentException("LockUser arguments are missing.");
        }

        var users = await _userDatabase
            .GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(mtUser.UserType, mtUser.UserKey), cancellationToken)
            .ConfigureAwait(false);

        var existingUser = users.SingleOrDefault();

        if (existingUser == null)
        {
            return null;
        }

        var updatedUser = existingUser.Lock(TripleDesCipher.Encrypt(mtUser.LockSecret));

        return await _userDatabase.SaveAsync(updatedUser, cancellationToken).ConfigureAwait(false);
    }

    public async Task RemoveAllDeletedUserReferencesAsync(CancellationToken cancellationToken = default)
    {
        using var _ = Profiler.Task("UserService.RemoveAllDeletedUserReferences");

        var users = await _userDatabase.GetAsync(UserDatabaseQuery.All with { IncludeMarkedAsDeleted = true }, cancellationToken).ConfigureAwait(false);
        var deletedUsers = users.Where(a => a.Deleted);

        foreach (var user in deletedUsers)
        {
            await RemoveAllUserReferencesAsync(user, cancellationToken).ConfigureAwait(false);
        }
    }

    public async Task RemoveAllExpiredPasswordResetsAsync(CancellationToken cancellationToken = default)
    {
        using var _ = Profiler.Task("UserService.RemoveAllExpiredPasswordResetsAsync");

        var users = await _userDatabase.GetAsync(UserDatabaseQuery.All, cancellationToken).ConfigureAwait(false);
        var expiredPasswords = users.Where(a => a.PasswordResetSecret != null && (!a.PasswordResetDate.HasValue || Clock.System.DateTimeNow().Subtract(a.PasswordResetDate.Value).TotalDays > 1));

        foreach (var user in expiredPasswords)
        {
            await _userDatabase.SaveAsync(user.RemoveResetPassword(), cancellationToken).ConfigureAwait(false);
        }
    }

    private async Task RemoveAllUserReferencesAsync(ServerUser user, CancellationToken cancellationToken)
    {
        await _userSettingsDatabase.DeleteUserSettingsAsync(user.Id, cancellationToken).ConfigureAwait(false);

        await _customerSettingsUpdater
            .UpdateSettingsAsync(settings =>
            {
                settings.AutomaticStatusSettings.RemoveUser(user.Id);
                settings.AutomaticStatusRules.RemoveUser(user.Id);
                settings.AutomaticWebLogin.RemoveUser(user.Id);
            }, cancellationToken);

        await _userPreferenceSyncer.DeleteAllPreferencesAsync(user.Id);

        await _assignmentUpdater
            .UpdateSettingsAsync(
                settings => settings.RemoveUserRoles(user.Id),
                cancellationToken
                );

        foreach (var team in await _teamDatabase.GetAsync(cancellationToken))
        {
            await _teamDatabase.SaveAsync(team.RemoveUserReferences(user.Id));
        }

        var leaves = await _annualLeaveDatabase.GetUserLeavesAsync(user.Id, cancellationToken);

        foreach (var leave in leaves)
        {
            await _annualLeaveDatabase.DeleteLeaveAsync(leave, cancellationToken);
        }

        await _globalAppSettingsUpdater.UpdateAsync(settings =>
            settings.TemporaryAppDownloads
                .Select(a => a.WithoutUser(user.Id))
                .OfType<TemporaryAppDownload>()
                .ToReadOnlyCollection(),
            cancellationToken);
    }
}
