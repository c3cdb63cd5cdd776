namespace Oblatix.ManicTime.Shared.Users;

/// <summary>
/// Where a user comes from: a sign-in source with its user type and key.
/// </summary>
public interface IUserSource
{
    string UserType { get; }
    string UserKey { get; }
    string Username { get; }
    string ExternalId => UserTypeAndKey.Format(UserType, UserKey);

    Task<UserDetails> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken);
}

public record UserDetails(string Name, string Email);

public enum UserTypeEnum
{
    ManicTime,
    Windows,
}

public enum ServerUserOperation
{
    Edit,
    ChangeEmail,
    ResetPassword,
    Lock,
    Unlock,
    Deactivate,
    Delete,
}
