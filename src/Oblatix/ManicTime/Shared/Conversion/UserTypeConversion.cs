using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Shared.Conversion;

public static class UserTypeConversion
{
    /// <summary>
    /// The user type as stored with users, such as "Windows".
    /// </summary>
    public static string ToStorageString(this UserTypeEnum userType) => userType.ToString();
}
