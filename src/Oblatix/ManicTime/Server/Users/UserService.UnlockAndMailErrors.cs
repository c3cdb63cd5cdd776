/*
 * Unlocks a local user by checking a supplied lock secret against the stored encrypted one, then
 * saves a new password hash and an encrypted token and cookie secret. It also refreshes user names
 * from Active Directory and records a mail error on a local user. Each public method opens a
 * profiler scope and reads or writes through the shared user database.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
    public async Task<ServerUser> UnlockUserAsync(IUserSource user, CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task($"{nameof(UserService)}.{nameof(UnlockUserAsync)}");
        // The cast throws InvalidCastException for any other IUserSource implementation.
        var localUser = (ManicTimeUser)user;
        if (string.IsNullOrEmpty(localUser.LockSecret) || string.IsNullOrEmpty(localUser.Password) ||
            string.IsNullOrEmpty(localUser.Token) || string.IsNullOrEmpty(localUser.CookieSecret))
            throw new ArgumentException("UnlockUser arguments are missing.");
        // This lookup ignores the caller's token, so only the final save can be cancelled.
        var users = await _userDatabase.GetAsync(
            UserDatabaseQuery.All.WithUserTypeAndKey(localUser.UserType, localUser.UserKey),
            CancellationToken.None).ConfigureAwait(false);
        // SingleOrDefault throws if the type and key match more than one user, and yields null for
        // none.
        var loadedUser = users.SingleOrDefault();
        // Returns null for an unknown user, a user with no stored secret, or a secret mismatch;
        // the stored value is decrypted before comparing.
        if (loadedUser?.LockSecret == null || !LockSecretsMatch(TripleDesCipher.Decrypt(loadedUser.LockSecret), localUser.LockSecret))
            return null;
        var password = _passwordHasher.HashPassword(localUser.Password);
        var token = TripleDesCipher.Encrypt(localUser.Token);
        var cookies = TripleDesCipher.Encrypt(localUser.CookieSecret);
        var unlockedUser = loadedUser.Unlock(password, token, cookies);
        return await _userDatabase.SaveAsync(unlockedUser, cancellationToken).ConfigureAwait(false);
    }

    private static bool LockSecretsMatch(string storedSecret, string providedSecret)
    {
        if (storedSecret == null || providedSecret == null)
            return false;
        // FixedTimeEquals takes the same time for any contents of equal length, and returns false
        // when the lengths differ.
        return CryptographicOperations.FixedTimeEquals(
            Encoding.UTF8.GetBytes(storedSecret), Encoding.UTF8.GetBytes(providedSecret));
    }

    public async Task UpdateNamesFromActiveDirectory(IEnumerable<ServerUser> users, CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task(
            $"{nameof(UserService)}.{nameof(UpdateNamesFromActiveDirectory)}");
        // Users are updated one at a time; each update finishes before the next starts.
        foreach (var user in users)
            await UpdateNameFromActiveDirectory(user, cancellationToken).ConfigureAwait(false);
    }

    public async Task SetMailErrorAsync(int userId, string mailError, CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task($"{nameof(UserService)}.{nameof(SetMailErrorAsync)}");
        var allUsers = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserIds([userId]), cancellationToken)
            .ConfigureAwait(false);
        var user = allUsers.SingleOrDefault();
        if (user == null)
            throw new ArgumentException($"User with id {userId} could not be found.");
        // Only ManicTime-type users that have a stored lock secret can take a mail error; anyone
        // else throws.
        if (user.UserType != "ManicTime")
            throw new InvalidOperationException("Invalid user type");
        if (string.IsNullOrEmpty(user.LockSecret))
            throw new InvalidOperationException("Invalid user active status.");
        user = user.SetMailError(mailError);
        await _userDatabase.SaveAsync(user, cancellationToken).ConfigureAwait(false);
    }
}
