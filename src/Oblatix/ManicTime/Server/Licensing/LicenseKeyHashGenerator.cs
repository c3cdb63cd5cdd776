/*
 * Produces a Base64 MD5 digest of a licence key's UTF-8 bytes, using one shared hash instance.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Oblatix.ManicTime.Server.Licensing;

public static class LicenseKeyHashGenerator
{
	public static string GenerateHash(string licenseKey)
	{
		var bytesToHash = Encoding.UTF8.GetBytes(licenseKey);

		var buffer = HashAlgorithm.ComputeHash(bytesToHash);

		// An MD5 digest is 16 bytes, so the result always has 24 characters.
		return Convert.ToBase64String(buffer);
	}

	private static readonly HashAlgorithm HashAlgorithm = MD5.Create();
}
