/*
 * Response for the license settings page; a trial fills only LicenseType and Quantity and leaves
 * the other fields null.
 */
using System;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.License;

public class LicenseViewModel
{
    public string LicenseType { get; set; } = default!;
    public string? LicenseName { get; set; } = default!;
    public string? LicenseKey { get; set; } = default!;
    public DateTime? FreeUpgradeExpirationDate { get; set; }
    public int? Quantity { get; set; }
    public string? LicenseKeyHash { get; set; } = default!;
}
