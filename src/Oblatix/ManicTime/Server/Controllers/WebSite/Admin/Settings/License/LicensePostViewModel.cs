/*
 * Request body for saving a license, where LicenseType picks license or trial and the name and key
 * matter only for license.
 */
namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.License;

public class LicensePostViewModel
{
    public string LicenseType { get; set; } = default!;
    public string? LicenseName { get; set; } = default!;
    public string? LicenseKey { get; set; } = default!;
}
