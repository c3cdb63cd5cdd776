using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users.Model;

/// <summary>
/// ServerUser paired with whether it was just created.
/// </summary>
public class GetOrCreateUserResult(ServerUser serverUser, bool wasUserCreated)
{
    public ServerUser ServerUser { get; } = serverUser;
    public bool WasUserCreated { get; } = wasUserCreated;
}
