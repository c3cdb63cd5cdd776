/*
 * Models a stored licence string as a kind plus a trimmed key and checksum, and converts between
 * that record and its text form. For active keys, Format and Parse are inverses: Format joins key
 * and checksum with a bell control character, and Parse splits on it.
 */
using System;

internal partial record class LicenseKey(
	LicenseKind Kind,
	string? Key,
	string? Checksum
)
{
	/// <summary>
	/// Trimming happens here, so Parse and Create both store values with whitespace removed; a null
	/// key stays null.
	/// </summary>
	public string? Key { get; } = Key?.Trim();

	public string? Checksum { get; } = Checksum?.Trim();

	public static LicenseKey Create(string key, string checksum)
	{
		return new LicenseKey(LicenseKind.Active, key, checksum);
	}

	public string Format()
	{
		if (Kind == LicenseKind.NotSet)
		{
			return NotSetKey;
		}

		if (Kind == LicenseKind.Active && !string.IsNullOrEmpty(Key) && !string.IsNullOrEmpty(Checksum))
		{
			return Key + "\x0007" + Checksum;
		}

		// An active key with an empty key or checksum formats as an empty string, which Parse
		// turns back into null.
		return string.Empty;
	}

	public static LicenseKey? Parse(string? licenseKey)
	{
		if (string.IsNullOrWhiteSpace(licenseKey))
		{
			return null;
		}

		if (licenseKey == NotSetKey)
		{
			return new LicenseKey(LicenseKind.NotSet, null, null);
		}

		var tokenParts = licenseKey.Split('\x0007', StringSplitOptions.None);
		// Any parts after the second are ignored, so "a", bell, "b", bell, "c" gives key "a" and
		// checksum "b".
		if (tokenParts.Length < 2)
		{
			return null;
		}

		return new LicenseKey(LicenseKind.Active, tokenParts[0], tokenParts[1]);
	}

	public static readonly LicenseKey Empty = new LicenseKey(LicenseKind.NotSet, null, null);
}
