/*
 * Holds a license key, seat count and licensee name as a System.ComponentModel license; all three
 * are set once by the constructor and are only read afterwards.
 */
using System.ComponentModel;

internal class LicenseManagerLicense : License 
{
	private string licenseKey;
	private int seatCount;
	private string licenseeName;

	public LicenseManagerLicense(string licenseKey, int seatCount, string licenseeName) {
		this.licenseKey = licenseKey;
		this.seatCount = seatCount;
		this.licenseeName = licenseeName;
	}
	
	public override string LicenseKey => licenseKey;
	public string LicenseeName => licenseeName;
	public int SeatCount => seatCount;

	/// <summary>
	/// Nothing is held that needs releasing, so Dispose does no work.
	/// </summary>
	public override void Dispose() {
	}	
}
