namespace Oblatix.ManicTime.Shared.Users;

/// <summary>
/// Selects users by type and key or by ids. Destroyed users never match; archived ones do unless
/// left out.
/// </summary>
public record UserDatabaseQuery
{
    private UserDatabaseQuery()
    {
    }

    public static UserDatabaseQuery All { get; } = new();

    public string UserType { get; init; }
    public string UserKey { get; init; }
    public int[] UserIds { get; init; }
    public bool IncludeArchived { get; init; } = true;

    public UserDatabaseQuery WithUserTypeAndKey(string userType, string userKey) => this with { UserType = userType, UserKey = userKey };

    public UserDatabaseQuery WithUserIds(params int[] userIds) => this with { UserIds = userIds };

    public bool Matches(ServerUser user)
        => !user.IsDestroyed && (IncludeArchived || !user.Archived) &&
           (UserType == null || (user.UserType == UserType && user.UserKey == UserKey)) &&
           (UserIds == null || UserIds.Contains(user.Id));
}

public interface IUserDatabase
{
    Task<ServerUser[]> GetAsync(UserDatabaseQuery query, CancellationToken cancellationToken);

    /// <summary>
    /// Stores the user; one without an id gets the next free id.
    /// </summary>
    Task<ServerUser> SaveAsync(ServerUser user, CancellationToken cancellationToken);
}

/// <summary>
/// Users kept in memory.
/// </summary>
public class UserDatabase : IUserDatabase
{
    private readonly Dictionary<int, ServerUser> _users = new();
    private int _lastId;

    public Task<ServerUser[]> GetAsync(UserDatabaseQuery query, CancellationToken cancellationToken)
        => Task.FromResult(Where(query.Matches));

    public Task<ServerUser> SaveAsync(ServerUser user, CancellationToken cancellationToken)
    {
        lock (_users)
        {
            if (user.Id <= 0)
                user = user with { Id = ++_lastId };
            _users[user.Id] = user;
            return Task.FromResult(user);
        }
    }

    private ServerUser[] Where(Func<ServerUser, bool> predicate)
    {
        lock (_users)
            return _users.Values.Where(predicate).OrderBy(a => a.Id).ToArray();
    }
}
