/*
 * Account operations for users: checking whether the current user may perform an operation on a
 * user, creating ManicTime-type users, changing a user's email and deactivating users. Both the
 * permission check and user creation ask whether the user count is below the license limit.
 * Changes follow a read, modify and save pattern through _userDatabase. Calls such as Archive,
 * Update, ResetPasswordHard and Deactivate return a user value that is reassigned or passed on,
 * and only that value is saved.
 */
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.Extensions.Logging;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
    public async Task<bool> IsAllowedToAsync(
        int currentUserId,
        ServerUser user,
        ServerUserOperation serverUserOperation,
        CancellationToken cancellationToken)
    {
        var authenticationType = _globalAppSettings.GetSnapshot().AuthenticationType();
        var userCountBelowLicenseLimit = await IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false);
        // Allowed operations depend on authentication type, the caller's id and license headroom;
        // the result is true only if the requested operation is in that set.
        var builder = new UsersAllowedOperationsBuilder(
            new UserAllowedOperationsBuilder(authenticationType, currentUserId, userCountBelowLicenseLimit));
        return builder.GetAllowedOperations(user).Contains(serverUserOperation);
    }

    public async Task<ServerUser> CreateUserAsync(IUserSource manicTimeUser, CancellationToken cancellationToken)
    {
        using var profile = Profiler.Task("UserService.CreateUserAsync");

        // The cast throws if the source is not a ManicTimeUser.
        var user = (ManicTimeUser) manicTimeUser;
        // Validation happens before anything is encrypted or saved.
        if (string.IsNullOrEmpty(user.LockSecret) || string.IsNullOrEmpty(user.Username) ||
            !user.ValidateEmail())
        {
            throw new ArgumentException("CreateUser arguments are invalid or missing.");
        }

        var lockSecret = TripleDesCipher.Encrypt(user.LockSecret);
        var serverUser =
            ServerUser.CreateNew("ManicTime", user.UserKey, user.Username, user.DisplayName, null, null, null, null,
                lockSecret, 1, null);
        // At or over the license limit the user is still created, but saved archived.
        var allLoginsAllowed = await IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false);
        if (!allLoginsAllowed)
        {
            serverUser = serverUser.Archive();
        }

        // The saved result, not the local value, is returned.
        serverUser = await _userDatabase.SaveAsync(serverUser, cancellationToken).ConfigureAwait(false);
        return serverUser;
    }

    public async Task ChangeUserEmailAsync(int userId, string email, CancellationToken cancellationToken)
    {
        using var profile = Profiler.Task("UserService.ChangeUserEmailAsync");

        // SingleOrDefault throws if more than one user matches the id.
        var existingUser =
            (await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserIds(userId), cancellationToken)
                .ConfigureAwait(false)).SingleOrDefault();

        if (existingUser == null)
        {
            throw new NotFoundException($"User with id {userId} could not be found.");
        }

        var editedUser = existingUser.UserType switch
        {
            "ManicTime" => existingUser.Update(email, existingUser.Name, email.ToLower(), null),
            "Windows" => existingUser.Update(existingUser.Username, existingUser.DisplayName,
                existingUser.UserKey, email),
            _ => throw new UserNotFoundException()
        };

        if (editedUser.Password != null)
        {
            // The existing password is kept while two newly generated, encrypted tokens replace
            // the stored ones.
            editedUser = editedUser.ResetPasswordHard(
                editedUser.Password,
                TripleDesCipher.Encrypt(_tokenGenerator.Generate()),
                TripleDesCipher.Encrypt(_tokenGenerator.Generate()));
        }

        // CancellationToken.None keeps the caller's token from cancelling the save.
        await _userDatabase.SaveAsync(editedUser, CancellationToken.None).ConfigureAwait(false);
        _logger.LogInformation("User updated: {UserId},{UserKey},{Username}", editedUser.UserId, editedUser.UserKey,
            editedUser.Username);
    }

    public async Task<ServerUser?> DeactivateAsync(
        ServerUser serverUser,
        CancellationToken cancellationToken = default)
    {
        // The stored record is found by type and key, and that record, not the passed object, is
        // deactivated.
        var existingUser = (await _userDatabase.GetAsync(
                UserDatabaseQuery.All.WithUserTypeAndKey(serverUser.UserType, serverUser.UserKey), cancellationToken)
            .ConfigureAwait(false))
            .SingleOrDefault();
        if (existingUser == null)
        {
            return null;
        }

        return await _userDatabase.SaveAsync(existingUser.Deactivate(), cancellationToken).ConfigureAwait(false);
    }
}
