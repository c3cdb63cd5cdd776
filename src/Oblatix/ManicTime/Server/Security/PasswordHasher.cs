using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Security;

/// <summary>
/// Hashes and checks passwords with ASP.NET Core Identity's password hasher.
/// </summary>
public class PasswordHasher
{
    private readonly Microsoft.AspNetCore.Identity.PasswordHasher<ServerUser> _hasher = new();

    public string HashPassword(string password) => _hasher.HashPassword(null, password);

    public bool VerifyPassword(string hashedPassword, string password)
        => _hasher.VerifyHashedPassword(null, hashedPassword, password) != Microsoft.AspNetCore.Identity.PasswordVerificationResult.Failed;
}
