/*
 * Renames duplicate Windows-account usernames and resets user passwords in the user database. The
 * rename pass groups Windows users by username, ignoring case, keeps one account per group and
 * saves the others under suffixed names. Both reset methods check the required fields, load the
 * single user matching type and key, hash the new password, encrypt the token and cookie secret
 * with TripleDesCipher, and save the updated user. The soft reset also requires the submitted
 * reset secret to match the stored one once it is decrypted.
 */
using Autofac.Features.OwnedInstances;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Conversion;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;
using System.Security.Cryptography;
using System.Text;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
    public async Task RenameDuplicateUsernames(CancellationToken cancellationToken)
    {
        using var p = Profiler.Task("UserService.RenameDuplicateUsernames");
        // Only groups with more than one account are processed, so "Bob" and "bob" fall into one
        // group and a lone "alice" is skipped.
        foreach (var (username, userList) in (await _userDatabase.GetUsersAsync(cancellationToken).ConfigureAwait(false))
                 .Where(u => u.UserType == UserTypeEnum.Windows.ToStorageString())
                 .GroupBy(u => u.Username, StringComparer.OrdinalIgnoreCase)
                 .ToDictionary(grp => grp.Key, grp => grp.ToArray())
                 .Where(kvp => kvp.Value.Length > 1))
        {
            // The account to keep is looked up by Windows identity only under Windows
            // authentication; if that lookup finds nothing in the group, the first account in the
            // list is kept.
            var windowsUser = _globalAppSettings.GetSnapshot().AuthenticationType() == "Windows"
                ? _windowsUserFinder.Find(username)
                : null;
            var activeUser = windowsUser is not null
                ? userList.SingleOrDefault(u => u.UserKey == windowsUser.UserKey)
                : null;
            activeUser ??= userList[0];

            var cnt = 0;
            foreach (var u in userList.Where(u => u != activeUser))
            {
                // With three accounts in a group, the two not kept become "bob_old" and then
                // "bob_old1", each built from that account's own casing.
                var userName = $"{u.Username}_old{(cnt == 0 ? "" : cnt.ToString())}";
                await _userDatabase.SaveAsync(u.Update(userName, u.DisplayName, u.UserKey, null), cancellationToken).ConfigureAwait(false);
                ApplicationLog.WriteInfo("User with id " + u.UserId + " renamed from " + u.Username + " to " + userName + ".");
                cnt = cnt + 1;
            }
        }
    }

    public async Task<ServerUser?> ResetPasswordAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken)
    {
        using var p = Profiler.Task("UserService.ResetPasswordAsync");

        if (string.IsNullOrEmpty(manicTimeUser.PasswordResetSecret) ||
            string.IsNullOrEmpty(manicTimeUser.Password) ||
            string.IsNullOrEmpty(manicTimeUser.Token) || string.IsNullOrEmpty(manicTimeUser.CookieSecret))
        {
            throw new ArgumentException("ResetPassword arguments are missing.");
        }

        var users = await _userDatabase.GetAsync(
            UserDatabaseQuery.All.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey),
            cancellationToken).ConfigureAwait(false);

        // Yields null when no user matches and throws when more than one does.
        var serverUser = users.SingleOrDefault();
        // Returns null if there is no user, no stored secret, or a mismatch; the comparison takes
        // the same time regardless of where the bytes differ, and differing lengths count as a
        // mismatch.
        if (serverUser is not { PasswordResetSecret: not null } ||
            !CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(TripleDesCipher.Decrypt(serverUser.PasswordResetSecret)), Encoding.UTF8.GetBytes(manicTimeUser.PasswordResetSecret)))
        {
            return null;
        }
                
        var hashedPassword = _passwordHasher.HashPassword(manicTimeUser.Password);

        // The null-forgiving operators rely on the emptiness check at the top of the method.
        var token = TripleDesCipher.Encrypt(manicTimeUser.Token!);
        var cookie = TripleDesCipher.Encrypt(manicTimeUser.CookieSecret!);
        var resetUser = serverUser.ResetPassword(hashedPassword, token, cookie);
        return await _userDatabase.SaveAsync(resetUser, cancellationToken).ConfigureAwait(false);
    }

    public async Task<ServerUser?> ResetPasswordHardAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken)
    {
        using var p = Profiler.Task("UserService.ResetPasswordHardAsync");

        if (string.IsNullOrEmpty(manicTimeUser.Password) ||
            string.IsNullOrEmpty(manicTimeUser.Token) || string.IsNullOrEmpty(manicTimeUser.CookieSecret))
        {
            throw new ArgumentException("ResetPasswordHard arguments are missing.");
        }

        var users = await _userDatabase.GetAsync(
            UserDatabaseQuery.All.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey),
            cancellationToken).ConfigureAwait(false);

        // Unlike ResetPasswordAsync, no reset secret is checked, so any existing matching user is
        // reset.
        var serverUser = users.SingleOrDefault();
        if (serverUser == null)
        {
            return null;
        }

        var hashedPassword = _passwordHasher.HashPassword(manicTimeUser.Password);

        var token = TripleDesCipher.Encrypt(manicTimeUser.Token!);
        var cookie = TripleDesCipher.Encrypt(manicTimeUser.CookieSecret!);
        var resetUser = serverUser.ResetPasswordHard(hashedPassword, token, cookie);
        return await _userDatabase.SaveAsync(resetUser, cancellationToken).ConfigureAwait(false);
    }
}
