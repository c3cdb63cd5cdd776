/// <summary>
/// The licence in force: the stored key and what it grants.
/// </summary>
internal record class LicenseLimits(LicenseKey LicenseId, LicenseDetails LicenseInfo)
{
	public const int TrialSeatCount = 10;

	public static readonly LicenseLimits NotSetLicense = new(LicenseKey.Empty, new LicenseDetails(true, null, TrialSeatCount, null));
}
