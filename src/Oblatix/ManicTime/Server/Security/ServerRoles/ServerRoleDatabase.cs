namespace Oblatix.ManicTime.Server.Security.ServerRoles;

/// <summary>
/// A server role grants its operations to the users in it.
/// </summary>
public record ServerRole(string RoleId, string Name, IReadOnlySet<Operation> Operations, IReadOnlySet<int> UserIds);

/// <summary>
/// Server roles, kept in memory.
/// </summary>
public class ServerRoleDatabase
{
    /// <summary>
    /// Guarded by locking on itself; roles are replaced, never mutated.
    /// </summary>
    private readonly Dictionary<string, ServerRole> _roles = new();

    public Task SaveAsync(ServerRole role, CancellationToken cancellationToken = default)
    {
        lock (_roles)
            _roles[role.RoleId] = role;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Returns a copy, so callers can enumerate while others save.
    /// </summary>
    public Task<ServerRole[]> GetAllAsync(CancellationToken cancellationToken = default)
    {
        lock (_roles)
            return Task.FromResult(_roles.Values.ToArray());
    }

    public async Task<AuthorizationToken> GetAuthorizationTokenAsync(int userId, CancellationToken cancellationToken = default)
    {
        var roles = await GetAllAsync(cancellationToken);
        // The token is the union of the operations of every role the user is in; no roles give an
        // empty set.
        return new AuthorizationToken(roles.Where(a => a.UserIds.Contains(userId)).SelectMany(a => a.Operations).ToHashSet());
    }

    public Task RemoveUserFromAllServerRolesAsync(int userId, CancellationToken cancellationToken = default)
    {
        lock (_roles)
        {
            // ToArray finishes the enumeration before the dictionary is written, which would
            // otherwise throw.
            foreach (var role in _roles.Values.Where(a => a.UserIds.Contains(userId)).ToArray())
                _roles[role.RoleId] = role with { UserIds = role.UserIds.Where(a => a != userId).ToHashSet() };
        }
        return Task.CompletedTask;
    }
}
