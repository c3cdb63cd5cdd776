using System.Net.Http.Headers;
using System.Security.Claims;
using System.Text;
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Options;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Security;

/// <summary>
/// HTTP Basic sign-in against the local accounts of the user database. An active account (no lock
/// secret, not archived or deactivated) with the right password signs in; its user context is
/// kept on the request.
/// </summary>
public class BasicAuthenticationHandler(
    IOptionsMonitor<AuthenticationSchemeOptions> options,
    ILoggerFactory loggerFactory,
    UrlEncoder encoder,
    IUserDatabase userDatabase,
    ServerRoleDatabase serverRoleDatabase,
    PasswordHasher passwordHasher) : AuthenticationHandler<AuthenticationSchemeOptions>(options, loggerFactory, encoder)
{
    public const string SchemeName = "Basic";
    public const string LocalUserType = "ManicTime";

    /// <summary>
    /// A missing or non-Basic Authorization header gives NoResult, so other schemes may still
    /// authenticate the request.
    /// </summary>
    protected override async Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        if (!AuthenticationHeaderValue.TryParse(Request.Headers.Authorization, out var header) ||
            !SchemeName.Equals(header.Scheme, StringComparison.OrdinalIgnoreCase))
        {
            return AuthenticateResult.NoResult();
        }

        string[] credentials;
        try
        {
            // Splitting at the first colon only lets the password contain colons: "bob:a:b" gives
            // "bob" and "a:b". A missing parameter decodes to "" and one part, which fails below
            // as invalid credentials.
            credentials = Encoding.UTF8.GetString(Convert.FromBase64String(header.Parameter ?? "")).Split(':', 2);
        }
        catch (FormatException)
        {
            return AuthenticateResult.Fail("Malformed credentials.");
        }

        var user = credentials.Length != 2 ? null : (await userDatabase.GetAsync(
            UserDatabaseQuery.All.WithUserTypeAndKey(LocalUserType, credentials[0].ToLower()), Context.RequestAborted)).SingleOrDefault();
        // Locked, archived or deleted accounts fail with the same message as a wrong password, and
        // so do accounts without a password.
        if (user?.Password == null || user.LockSecret != null || user.Archived || user.Deleted ||
            !passwordHasher.VerifyPassword(user.Password, credentials[1]))
        {
            return AuthenticateResult.Fail("Invalid user name or password.");
        }

        var token = await serverRoleDatabase.GetAuthorizationTokenAsync(user.UserId, Context.RequestAborted);
        // The user context is stored under typeof(UserContext) for later lookup within the same
        // request.
        Context.Items[typeof(UserContext)] = new UserContext(user, token, SettingsScopes.User(user.UserId));
        var identity = new ClaimsIdentity(
            [new Claim(ClaimTypes.NameIdentifier, user.UserId.ToString()), new Claim(ClaimTypes.Name, user.Username)], SchemeName);
        return AuthenticateResult.Success(new AuthenticationTicket(new ClaimsPrincipal(identity), SchemeName));
    }

    protected override Task HandleChallengeAsync(AuthenticationProperties properties)
    {
        // Set before the base challenge, which writes the 401 status.
        Response.Headers.WWWAuthenticate = $"{SchemeName} realm=\"server\"";
        return base.HandleChallengeAsync(properties);
    }
}
