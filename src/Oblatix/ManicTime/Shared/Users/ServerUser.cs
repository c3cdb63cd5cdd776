namespace Oblatix.ManicTime.Shared.Users;

/// <summary>
/// A stored user. Local accounts ("ManicTime") hold an encrypted lock secret until they are
/// activated with a password; Windows users are keyed by their SID.
/// </summary>
public record ServerUser
{
    public int Id { get; init; }
    public int UserId => Id;
    public string UserType { get; init; }
    public string UserKey { get; init; }
    public string Username { get; init; }
    public string DisplayName { get; init; }
    public string Name => DisplayName;
    public string Email { get; init; }
    public string Password { get; init; }
    public string Token { get; init; }
    public string CookieSecret { get; init; }
    public string LockSecret { get; init; }
    public string PasswordResetSecret { get; init; }
    public DateTime? PasswordResetDate { get; init; }
    public string MailError { get; init; }
    public int? TenantId { get; init; }
    public int? PrimaryTeamId { get; init; }
    public string Suffix { get; init; }
    public string DistinguishedName { get; init; }
    public bool Archived { get; init; }
    public bool Deleted { get; init; }
    public bool IsDestroyed { get; init; }
    public string ExternalId => UserTypeAndKey.Format(UserType, UserKey);

    public static ServerUser CreateNew(string userType, string userKey, string username, string name, string email = null,
        string password = null, string token = null, string cookieSecret = null, string lockSecret = null,
        int? tenantId = null, int? primaryTeamId = null)
        => new()
        {
            UserType = userType, UserKey = userKey, Username = username, DisplayName = name, Email = email,
            Password = password, Token = token, CookieSecret = cookieSecret, LockSecret = lockSecret,
            TenantId = tenantId, PrimaryTeamId = primaryTeamId,
        };

    public ServerUser Update(string username, string name, string userKey, string email = null)
        => this with { Username = username, DisplayName = name, UserKey = userKey, Email = email };

    public ServerUser Archive() => this with { Archived = true };

    public ServerUser Deactivate() => this with { Deleted = true };

    public ServerUser Lock(string lockSecret) => this with { LockSecret = lockSecret, Token = null, CookieSecret = null };

    public ServerUser Unlock(string password, string token, string cookieSecret)
        => this with { LockSecret = null, Password = password, Token = token, CookieSecret = cookieSecret };

    public ServerUser ForgetPassword(string passwordResetSecret, DateTime passwordResetDate)
        => this with { PasswordResetSecret = passwordResetSecret, PasswordResetDate = passwordResetDate };

    public ServerUser RemoveResetPassword() => this with { PasswordResetSecret = null, PasswordResetDate = null };

    /// <summary>
    /// Sets a new password, token and cookie secret; a pending password reset stays.
    /// </summary>
    public ServerUser ResetPasswordHard(string password, string token, string cookieSecret)
        => this with { Password = password, Token = token, CookieSecret = cookieSecret };

    /// <summary>
    /// Completes a password reset: the new password, token and cookie secret, and the reset is used up.
    /// </summary>
    public ServerUser ResetPassword(string password, string token, string cookieSecret)
        => ResetPasswordHard(password, token, cookieSecret).RemoveResetPassword();

    public ServerUser SetMailError(string mailError) => this with { MailError = mailError };

    public UserEntity CreateUserEntity() => new(Id, DisplayName ?? Username);

    /// <summary>
    /// What may be done with this user: edit it; for a local account also change its e-mail, reset
    /// its password and lock or unlock it; and, by someone else, lock, deactivate or delete it.
    /// </summary>
    public IReadOnlySet<ServerUserOperation> HasOperationsPermission(int currentUserId)
    {
        var operations = new HashSet<ServerUserOperation>(HasTextOperationsPermission());
        if (UserType == "ManicTime")
        {
            operations.UnionWith([ServerUserOperation.ChangeEmail, ServerUserOperation.ResetPassword]);
            operations.Add(LockSecret == null ? ServerUserOperation.Lock : ServerUserOperation.Unlock);
        }
        if (Id == currentUserId)
            operations.Remove(ServerUserOperation.Lock);
        else
            operations.UnionWith([ServerUserOperation.Deactivate, ServerUserOperation.Delete]);
        return operations;
    }

    public static IReadOnlySet<ServerUserOperation> HasTextOperationsPermission() => new HashSet<ServerUserOperation> { ServerUserOperation.Edit };
}

/// <summary>
/// A user as a recipient of notifications.
/// </summary>
public record UserEntity(int UserId, string Name);

public static class UserTypeAndKey
{
    public static string Format(string userType, string userKey) => $"{userType}:{userKey}";
}
