using System.Security.Cryptography;
using System.Text;

namespace Oblatix.ManicTime.Shared.Users;

/// <summary>
/// Encrypts the secrets stored with users. The key is made when the process starts, like the
/// in-memory store it protects.
/// </summary>
public static class TripleDesCipher
{
    private static readonly byte[] Key = RandomNumberGenerator.GetBytes(24);

    public static string Encrypt(string value)
    {
        using var des = TripleDES.Create();
        des.Key = Key;
        return Convert.ToBase64String(des.IV.Concat(des.EncryptCbc(Encoding.UTF8.GetBytes(value), des.IV)).ToArray());
    }

    public static string Decrypt(string value)
    {
        var data = Convert.FromBase64String(value);
        using var des = TripleDES.Create();
        des.Key = Key;
        return Encoding.UTF8.GetString(des.DecryptCbc(data.AsSpan(8), data.AsSpan(0, 8)));
    }
}
