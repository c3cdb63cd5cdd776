/*
 * Handles user-record upkeep: comparing the active user count to the licensed seats, locking one
 * user with an encrypted secret, and clearing stale password resets. Each method reads users from
 * the user database, then either computes a result or saves changed copies back.
 */
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.TimeProviders;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
    public async Task<bool> IsAnyoneLoggedInAsync(CancellationToken cancellationToken = default)
    {
        var license = _licenseReader.GetLicense();

        var users = await _userDatabase.GetAsync(UserDatabaseQuery.All with { IncludeArchived = false }, cancellationToken).ConfigureAwait(false);
        // Archived users are excluded, and with no license the limit is 1, so this is true only
        // when the database has no active users; with 5 seats, 3 users gives true.
        return users.Length < (license?.LicenseInfo.SeatCount ?? 1);
    }

    public async Task<ServerUser> LockUserAsync(IUserSource user, CancellationToken cancellationToken = default)
    {
        using var _ = Profiler.Task("UserService.LockUserAsync");

        // Any other IUserSource fails this cast.
        var mtUser = (ManicTimeUser)user;
        if (string.IsNullOrEmpty(mtUser.LockSecret))
        {
            throw new ArgumentException("LockUser arguments are missing.");
        }

        var users = await _userDatabase
            .GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(mtUser.UserType, mtUser.UserKey), cancellationToken)
            .ConfigureAwait(false);

        // No match returns null; more than one match makes SingleOrDefault throw.
        var existingUser = users.SingleOrDefault();

        if (existingUser == null)
        {
            return null;
        }

        var updatedUser = existingUser.Lock(TripleDesCipher.Encrypt(mtUser.LockSecret));

        return await _userDatabase.SaveAsync(updatedUser, cancellationToken).ConfigureAwait(false);
    }

    public async Task RemoveAllExpiredPasswordResetsAsync(CancellationToken cancellationToken = default)
    {
        using var _ = Profiler.Task("UserService.RemoveAllExpiredPasswordResetsAsync");

        var users = await _userDatabase.GetAsync(UserDatabaseQuery.All, cancellationToken).ConfigureAwait(false);
        // A reset with a secret but no date counts as expired, as does one older than one day.
        var expiredPasswords = users.Where(a => a.PasswordResetSecret != null && (!a.PasswordResetDate.HasValue || Clock.System.DateTimeNow().Subtract(a.PasswordResetDate.Value).TotalDays > 1));

        foreach (var user in expiredPasswords)
        {
            // Saves happen one at a time, so a failure partway leaves the earlier users already
            // cleared.
            await _userDatabase.SaveAsync(user.RemoveResetPassword(), cancellationToken).ConfigureAwait(false);
        }
    }

}
