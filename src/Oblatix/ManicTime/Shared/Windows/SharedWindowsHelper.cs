namespace Oblatix.ManicTime.Shared.Windows;

public static class SharedWindowsHelper
{
    /// <summary>
    /// The NetBIOS name of the domain the process runs in (the machine name outside a domain).
    /// </summary>
    public static string GetMachineNetBiosDomain() => Environment.UserDomainName;
}
