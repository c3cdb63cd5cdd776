using System.Net.Mail;
using Oblatix.ManicTime.Shared.TimeProviders;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

/// <summary>
/// A local account as a user source: its username is an e-mail address, its key the lower-cased
/// username. Giving a password reset secret starts a reset now.
/// </summary>
public class ManicTimeUser(string username, string displayName = null, string password = null, string token = null,
    string cookieSecret = null, string lockSecret = null, string passwordResetSecret = null) : IUserSource
{
    public string UserType => "ManicTime";
    public string UserKey => Username?.ToLower();
    public string Username { get; } = username;
    public string DisplayName { get; } = displayName;
    public string Password { get; } = password;
    public string Token { get; } = token;
    public string CookieSecret { get; } = cookieSecret;
    public string LockSecret { get; } = lockSecret;
    public string PasswordResetSecret { get; } = passwordResetSecret;
    public DateTime? PasswordResetDate { get; init; } = passwordResetSecret == null ? null : Clock.System.DateTimeNow();

    public bool ValidateEmail() => MailAddress.TryCreate(Username, out _);

    public Task<UserDetails> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken)
        => Task.FromResult(new UserDetails(DisplayName, Username));
}
