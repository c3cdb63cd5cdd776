using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Shared.StartupServices;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Security;

/// <summary>
/// Creates the configured administrator's local account when it does not exist, and puts it in the
/// Administrators role, which grants every operation.
/// </summary>
public class AdministratorAccountStartupService(
    IConfiguration configuration,
    IUserDatabase userDatabase,
    ServerRoleDatabase serverRoleDatabase,
    PasswordHasher passwordHasher) : IStartupService
{
    /// <summary>
    /// Returns a failure result, not an exception, when either setting is empty.
    /// </summary>
    public async Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
    {
        var username = configuration["Administrator:Username"];
        var password = configuration["Administrator:Password"];
        if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
            return new StartupServiceStartResult("Administrator:Username and Administrator:Password are not configured.");

        // The key is the lower-cased name, the same form BasicAuthenticationHandler looks up.
        var userKey = username.ToLower();
        // An existing account is kept as it is: a changed configured password does not update it.
        var user = (await userDatabase.GetAsync(
                       UserDatabaseQuery.All.WithUserTypeAndKey(BasicAuthenticationHandler.LocalUserType, userKey), cancellationToken)).SingleOrDefault()
                   ?? await userDatabase.SaveAsync(ServerUser.CreateNew(BasicAuthenticationHandler.LocalUserType, userKey, username, username,
                       password: passwordHasher.HashPassword(password)), cancellationToken);

        // Saving under the same role id replaces the whole role, so after each start this user is
        // its only member and it holds every Operation value.
        await serverRoleDatabase.SaveAsync(new ServerRole("administrators", "Administrators",
            Enum.GetValues<Operation>().ToHashSet(), new HashSet<int> { user.UserId }), cancellationToken);
        return StartupServiceStartResult.Ok;
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
