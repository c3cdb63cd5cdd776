internal enum LicenseKind
{
	NotSet,
	Active,
}

internal partial record class LicenseKey
{
	/// <summary>
	/// The stored text of the trial (a licence that is not set).
	/// </summary>
	public const string NotSetKey = "NotSet";
}

internal enum EncodingKind
{
	Hex,
	Base32,
}

internal static class ResourceStrings
{
	public const string FileDeleteFailedFormat = "Could not delete the file {1}: {0}";
	public const string FileDeleteFailedCategory = "Licensing";
}
