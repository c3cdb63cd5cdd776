using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

public interface IUserService
{
    Task<Dictionary<int, IReadOnlySet<ServerUserOperation>>> GetAllowedOperationsAsync(IEnumerable<ServerUser> users, int currentUserId, CancellationToken cancellationToken = default);
}

public interface IWindowsUserFinder
{
    WindowsUser Find(string username);

    WindowsUser FindBySecurityId(string securityIdentifier);

    Task<WindowsUser> FindUserAsync(string username, CancellationToken cancellationToken);

    Task<IEnumerable<WindowsUser>> FindUsersAsync(IEnumerable<string> usernames, CancellationToken cancellationToken);
}

/// <summary>
/// The operations the current user may perform on a user: those the user allows, less the local
/// account ones when local accounts are not the authentication type, less activation when the seat
/// limit is reached, and none on other users for a current user who is not an administrator.
/// </summary>
public class UserAllowedOperationsBuilder(string authenticationType, int currentUserId, bool userCountBelowLicenseLimit = true, bool isCurrentUserAdmin = true)
{
    private static readonly ServerUserOperation[] LocalAccountOperations =
        [ServerUserOperation.ChangeEmail, ServerUserOperation.ResetPassword, ServerUserOperation.Lock, ServerUserOperation.Unlock];

    public IReadOnlySet<ServerUserOperation> GetAllowedOperations(ServerUser user)
    {
        var operations = user.HasOperationsPermission(currentUserId).ToHashSet();
        if (authenticationType != "ManicTime")
            operations.ExceptWith(LocalAccountOperations);
        if (!userCountBelowLicenseLimit)
            operations.Remove(ServerUserOperation.Unlock);
        if (!isCurrentUserAdmin && user.UserId != currentUserId)
            operations.Clear();
        return operations;
    }
}

/// <summary>
/// The operations on each of several users; a deleted user allows only the text operations.
/// </summary>
public class UsersAllowedOperationsBuilder(UserAllowedOperationsBuilder userBuilder)
{
    public IReadOnlySet<ServerUserOperation> GetAllowedOperations(ServerUser user)
        => user.Deleted ? ServerUser.HasTextOperationsPermission() : userBuilder.GetAllowedOperations(user);
}
