using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.Teams;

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

/// <summary>
/// Selects users; destroyed users only when included or asked for (IsDestroyed). Inside a tenant
/// scope only that tenant's users match, unless the isolation is bypassed.
/// </summary>
public class UserSearchParameters
{
    public int[] Ids { get; init; }
    public IEnumerable<string> ExternalIds { get; init; }
    public int? TeamId { get; init; }
    public bool? IsDestroyed { get; init; }
    public bool IncludeDestroyed { get; init; }
    public bool BypassTenantIsolation { get; init; }
    public bool? IsTeamMember { get; init; }
}

public interface IUserDatabase
{
    Task<ServerUser[]> FindAsync(UserDatabaseQuery query, CancellationToken cancellationToken);

    Task<ServerUser> GetAsync(UserSearchParameters parameters, CancellationToken cancellationToken);

    Task<ServerUser[]> GetAllAsync(UserSearchParameters parameters, CancellationToken cancellationToken);

    Task<int> GetTotalCountAsync(UserSearchParameters parameters, CancellationToken cancellationToken);

    /// <summary>
    /// Users that are not destroyed, all of them or those with the given ids.
    /// </summary>
    Task<ServerUser[]> GetUsersAsync(CancellationToken cancellationToken, params int[] userIds);

    /// <summary>
    /// Stores the user; one without an id gets the next free id.
    /// </summary>
    Task<ServerUser> SaveAsync(ServerUser user, CancellationToken cancellationToken);

    Task SetPrimaryTeamIdAsync(int userId, int? primaryTeamId, CancellationToken cancellationToken);

    Task SetDistinguishedNamesAsync(Dictionary<int, string> distinguishedNames, CancellationToken cancellationToken);

    /// <summary>
    /// Gives the user the username without its generated suffix.
    /// </summary>
    Task SetSuffixToUsernameAsync(int userId, string username, CancellationToken cancellationToken);

    /// <summary>
    /// Marks the user as deleted.
    /// </summary>
    Task DeleteAsync(int userId, CancellationToken cancellationToken);

    /// <summary>
    /// The user can no longer sign in and is found only when destroyed users are asked for.
    /// </summary>
    Task DestroyAsync(int userId, CancellationToken cancellationToken);
}

/// <summary>
/// The lookups that share the name GetAsync with the search by parameters; as extensions they leave
/// a target-typed search (GetAsync(new() { … })) to that one.
/// </summary>
public static class UserDatabaseExtensions
{
    public static Task<ServerUser[]> GetAsync(this IUserDatabase userDatabase, UserDatabaseQuery query, CancellationToken cancellationToken)
        => userDatabase.FindAsync(query, cancellationToken);

    /// <summary>
    /// The user with the id, unless destroyed.
    /// </summary>
    public static Task<ServerUser> GetAsync(this IUserDatabase userDatabase, int userId, CancellationToken cancellationToken)
        => userDatabase.GetAsync(new UserSearchParameters { Ids = [userId] }, cancellationToken);
}

/// <summary>
/// Users kept in memory; team membership comes from the team database.
/// </summary>
public class UserDatabase(TeamDatabase teamDatabase) : IUserDatabase
{
    private readonly Dictionary<int, ServerUser> _users = new();
    private int _lastId;

    public Task<ServerUser[]> FindAsync(UserDatabaseQuery query, CancellationToken cancellationToken)
        => Task.FromResult(Where(query.Matches));

    public async Task<ServerUser> GetAsync(UserSearchParameters parameters, CancellationToken cancellationToken)
        => (await GetAllAsync(parameters, cancellationToken)).FirstOrDefault();

    public async Task<ServerUser[]> GetAllAsync(UserSearchParameters parameters, CancellationToken cancellationToken)
    {
        var teamUserIds = parameters.TeamId == null ? null : await teamDatabase.GetUserIdsAsync(parameters.TeamId.Value, cancellationToken);
        var tenantId = parameters.BypassTenantIsolation ? null : UserContextAccessor.Current?.TenantId;
        var externalIds = parameters.ExternalIds?.ToHashSet();
        var memberIds = parameters.IsTeamMember == null ? null
            : (await teamDatabase.GetAllAsync(cancellationToken)).SelectMany(a => a.Members).Select(a => a.UserId).ToHashSet();
        return Where(a => (parameters.IsDestroyed == null ? parameters.IncludeDestroyed || !a.IsDestroyed : a.IsDestroyed == parameters.IsDestroyed) &&
                          (parameters.Ids == null || parameters.Ids.Contains(a.Id)) &&
                          (externalIds == null || externalIds.Contains(a.ExternalId)) &&
                          (teamUserIds == null || teamUserIds.Contains(a.Id)) &&
                          (memberIds == null || memberIds.Contains(a.Id) == parameters.IsTeamMember) &&
                          (tenantId == null || a.TenantId == null || a.TenantId == tenantId));
    }

    public async Task<int> GetTotalCountAsync(UserSearchParameters parameters, CancellationToken cancellationToken)
        => (await GetAllAsync(parameters, cancellationToken)).Length;

    public Task<ServerUser[]> GetUsersAsync(CancellationToken cancellationToken, params int[] userIds)
        => Task.FromResult(Where(a => !a.IsDestroyed && (userIds.Length == 0 || userIds.Contains(a.Id))));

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

    public Task SetPrimaryTeamIdAsync(int userId, int? primaryTeamId, CancellationToken cancellationToken)
        => Change(userId, a => a with { PrimaryTeamId = primaryTeamId });

    public async Task SetDistinguishedNamesAsync(Dictionary<int, string> distinguishedNames, CancellationToken cancellationToken)
    {
        foreach (var (userId, distinguishedName) in distinguishedNames)
            await Change(userId, a => a with { DistinguishedName = distinguishedName });
    }

    public Task SetSuffixToUsernameAsync(int userId, string username, CancellationToken cancellationToken)
        => Change(userId, a => a with { Username = username, Suffix = null });

    public Task DeleteAsync(int userId, CancellationToken cancellationToken) => Change(userId, a => a.Deactivate());

    public Task DestroyAsync(int userId, CancellationToken cancellationToken) => Change(userId, a => a with { IsDestroyed = true });

    private Task Change(int userId, Func<ServerUser, ServerUser> change)
    {
        lock (_users)
        {
            if (_users.TryGetValue(userId, out var user))
                _users[userId] = change(user);
        }
        return Task.CompletedTask;
    }

    private ServerUser[] Where(Func<ServerUser, bool> predicate)
    {
        lock (_users)
            return _users.Values.Where(predicate).OrderBy(a => a.Id).ToArray();
    }
}
