using System.Security.Cryptography;
using System.Text;
using System.Xml;
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.License.Infralution;

/// <summary>
/// Checks a licence name and key. The key is hex text of a two-byte payload length, the payload
/// ("trial|seats|expires yyyy-MM-dd or empty|edition" in UTF-8) and an RSA signature over the
/// licence name, a line feed and the payload, made with the private half of the public key below.
/// </summary>
internal class LicenseValidator
{
	private const string PublicKeyXml =
		"<RSAKeyValue><Modulus>srwO/PMcEgjeBoqBokIcNfU50tFSPci7O5OjrX93gQ/IhHya5vnOpLXC3b48NICc8T4J8kOHr+7CPwOYnrWoRS6i5WkM/cbk4U3TOb80jwf79TYofvnx8JdOxDMvyL4I3vsb5SE9OknIAWfhuad31vTz1NFf7ueHc7OO3SLjPE91sy5Fd18mDvVUEs4PC4fKVwQDkcu7XDeya+F7yg0UR+5VvQCpPZW7i85G15MsHhbj7DxnROKFZxtvVHF0jXC6h+GboRd8FMLgSS7ljPkbjKXZ/IiJ1xWBSZ73hJoH6L40Nje8/DeXQYx8MnGPLkx10XALuBG395ntIb1ppGCojQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

	/// <summary>
	/// What a valid key grants; null for a missing, malformed or unsigned key.
	/// </summary>
	public LicenseDetails GetLicenseInfo(string licenseName, string licenseKey)
	{
		if (string.IsNullOrEmpty(licenseName) || string.IsNullOrEmpty(licenseKey))
		{
			return null;
		}

		try
		{
			var data = CryptoHelpers.DecodeText(licenseKey, EncodingKind.Hex);
			var payload = data.AsSpan(2, BitConverter.ToUInt16(data, 0)).ToArray();
			var signature = data[(2 + payload.Length)..];

			using var rsa = new RSACryptoServiceProvider();
			using (var reader = XmlReader.Create(new StringReader(PublicKeyXml)))
			{
				CryptoHelpers.ReadRsaParameters(rsa, reader, "RSAKeyValue");
			}
			if (!CryptoHelpers.VerifySignature(rsa, Encoding.UTF8.GetBytes(licenseName + "\n").Concat(payload).ToArray(), signature))
			{
				return null;
			}

			var fields = Encoding.UTF8.GetString(payload).Split('|');
			return new LicenseDetails(fields[0] == "trial", fields[2] == "" ? null : DateOnly.Parse(fields[2]), int.Parse(fields[1]), fields[3]);
		}
		catch (PlatformNotSupportedException e)
		{
			throw new SHA1EncryptionNotSupportedException(e.Message, e);
		}
		catch (Exception e) when (e is FormatException or ArgumentException or IndexOutOfRangeException or CryptographicException)
		{
			return null;
		}
	}
}
