using System.Reactive.Disposables;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Security;

public enum Operation
{
    EditSettings,
    EditScreenshotsSettings,
    CreateSetup,
    EditTimelines,
    ViewUsers,
}

/// <summary>
/// The operations a user may perform, as granted by the server roles the user is in.
/// </summary>
public class AuthorizationToken(IReadOnlySet<Operation> operations)
{
    public static readonly AuthorizationToken NotSet = new(new HashSet<Operation>());

    public bool IsAuthorized(Operation operation) => operations.Contains(operation);

    public void AssertAuthorized(Operation operation)
    {
        if (!IsAuthorized(operation))
            throw new OperationNotAuthorizedException($"Operation {operation} is not allowed.");
    }
}

public class OperationNotAuthorizedException(string message) : Exception(message);

/// <summary>
/// Who the code runs for: the user, the rights and the user's settings scope.
/// </summary>
public record UserContext(ServerUser User, AuthorizationToken Token, SettingsScope SettingsScope)
{
    public int? TenantId { get; init; } = User?.TenantId;
}

public interface IUserAccessor
{
    ServerUser User { get; }
}

public interface IAuthorizationTokenAccessor
{
    AuthorizationToken Token { get; }
}

public interface IUserContextScopeFactory
{
    IDisposable Create(UserContext userContext);

    IDisposable CreateScope(int tenantId);
}

/// <summary>
/// Reads the user context of the running code: a scope opened by Create / CreateScope, else the
/// context that sign-in stored on the current request.
/// </summary>
public class UserContextAccessor : IUserAccessor, IAuthorizationTokenAccessor, IUserContextScopeFactory
{
    private static readonly AsyncLocal<UserContext> Ambient = new();

    public static UserContext Current => Ambient.Value ?? new HttpContextAccessor().HttpContext?.Items[typeof(UserContext)] as UserContext;

    public ServerUser User => Current?.User;

    public AuthorizationToken Token => Current?.Token ?? AuthorizationToken.NotSet;

    public IDisposable Create(UserContext userContext)
    {
        var previous = Ambient.Value;
        Ambient.Value = userContext;
        return Disposable.Create(() => Ambient.Value = previous);
    }

    public IDisposable CreateScope(int tenantId)
        => Create((Current ?? new UserContext(null, AuthorizationToken.NotSet, null)) with { TenantId = tenantId });
}
