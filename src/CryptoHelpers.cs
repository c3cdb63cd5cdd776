/*
 * Static helpers that move RSA keys and signatures to and from XML and Base64, turn bytes into
 * grouped hex or a 32-symbol text form and back, encrypt string maps and strings with a
 * caller-supplied symmetric cipher, and read a serialized table embedded in an assembly. A
 * provider from CreateRsaProvider feeds the XML key methods, SHA-1 signing and verification, and
 * ExportEncryptedKey/ImportEncryptedKey, which carry a symmetric key and IV that EncryptHashtable
 * and the string methods then use. Two static flags, set in the static constructor and writable by
 * any caller, are shared process-wide. The TRACE define keeps this file's Trace.WriteLine call
 * compiled in, since Trace methods are conditional on that symbol.
 */
#define TRACE

using System;
using System.Collections;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

internal static class CryptoHelpers
{
	private const string Base32Alphabet = "23456789ABCDEFGHJKLMNPQRSTUVWXYZ";

	/// <summary>
	/// By default, delete failures are traced rather than rethrown, and the default RSA constructor
	/// is tried before the machine-store fallback.
	/// </summary>
	static CryptoHelpers()
	{
		SuppressDeleteErrors = true;
		SkipDefaultRsaProvider = false;
	}

	public static bool SuppressDeleteErrors { get; set; }

	public static bool SkipDefaultRsaProvider { get; set; }

	public static string ComputeShardIndex(string source)
	{
		var hashValue = source == null ? 0 : ComputeStringHash(source);
		// The remainder is taken before Math.Abs, so a hash of int.MinValue never reaches Abs; the
		// result lies between zero and the divisor minus one. A null source hashes to 0 and yields
		// "0".
		hashValue = Math.Abs(hashValue % IntConstants.Get(25));

		return hashValue.ToString(CultureInfo.InvariantCulture);
	}

	/// <summary>
	/// Keeps only the characters that appear in charactersToStrip and drops the rest. A null source
	/// returns null; the set is only read when source has characters.
	/// </summary>
	public static string StripCharacters(string source, string charactersToStrip)
	{
		if (source == null)
		{
			return null;
		}

		var sb = new StringBuilder();
		for (var i = 0; i < source.Length; i++)
		{
			var ch = source[i];
			if (charactersToStrip.IndexOf(ch, 0) >= 0)
			{
				sb.Append(ch);
			}
		}
		return sb.ToString();
	}

	public static byte[] ReadBase64Element(XmlReader reader)
	{
		var result = reader.ReadElementString();
		// The text is reduced to Base64 symbols and line whitespace before decoding, so spaces and
		// other stray characters are dropped.
		return Convert.FromBase64String(StripCharacters(result, "+/=\n\r\t01234556789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz"));
	}

	public static byte[] ReadNamedBase64Element(XmlReader reader, string element)
	{
		var result = reader.ReadElementString(element);
		// Same filtering as ReadBase64Element, except that the element must have the given name
		// and '.' is also kept.
		return Convert.FromBase64String(StripCharacters(result, "./+=\n\r\t01234556789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz"));
	}

	public static void WriteBase64Element(XmlWriter writer, string name, byte[] value)
	{
		writer.WriteElementString(name, Convert.ToBase64String(value));
	}

	public static void WriteRsaParameters(RSACryptoServiceProvider rsa, XmlWriter writer, string prefix, bool includePvt)
	{
		// Exporting with includePvt true requires the provider to hold a private key.
		var param = rsa.ExportParameters(includePvt);

		writer.WriteStartElement(prefix);
		WriteBase64Element(writer, "Modulus", param.Modulus);
		WriteBase64Element(writer, "Exponent", param.Exponent);

		if (includePvt)
		{
			WriteBase64Element(writer, "P", param.P);
			WriteBase64Element(writer, "Q", param.Q);
			WriteBase64Element(writer, "DP", param.DP);
			WriteBase64Element(writer, "DQ", param.DQ);
			WriteBase64Element(writer, "InverseQ", param.InverseQ);
			WriteBase64Element(writer, "D", param.D);
		}
		writer.WriteEndElement();
	}

	public static void ReadRsaParameters(RSACryptoServiceProvider rsa, XmlReader reader, string wrapper)
	{
		var rsap = new RSAParameters();

		// The wrapper name must match. Children may come in any order; a repeated child overwrites
		// the earlier value. The loop stops at the wrapper's end tag, which ReadEndElement then
		// consumes.
		reader.ReadStartElement(wrapper); // read wrapper

		while (reader.IsStartElement())
		{
			var name = reader.Name;
			switch (name)
			{
				case "Modulus":
					rsap.Modulus = ReadBase64Element(reader);
					break;
				case "Exponent":
					rsap.Exponent = ReadBase64Element(reader);
					break;
				case "P":
					rsap.P = ReadBase64Element(reader);
					break;
				case "Q":
					rsap.Q = ReadBase64Element(reader);
					break;
				case "DP":
					rsap.DP = ReadBase64Element(reader);
					break;
				case "DQ":
					rsap.DQ = ReadBase64Element(reader);
					break;
				case "InverseQ":
					rsap.InverseQ = ReadBase64Element(reader);
					break;
				case "D":
					rsap.D = ReadBase64Element(reader);
					break;
				default:
					// Throwing here means ImportParameters is never reached, so rsa keeps its
					// previous key.
					throw new InvalidOperationException(string.Format("Unknown RSAKeyValue element {0}.", reader.Name));
			}
		}

		reader.ReadEndElement();
		rsa.ImportParameters(rsap);
	}

	/// <summary>
	/// Prints two bytes per line: {0x01,0x02,0x03} becomes "0102", a newline, then "03".
	/// ParseHexBytes drops the newlines, so it reads this output back.
	/// </summary>
	public static string FormatHexBytes(byte[] inArray)
	{
		var sb = new StringBuilder();

		for (var i = 0; i < inArray.Length; i++)
		{
			if (i > 0)
			{
				if (i % 2 == 0)
				{
					sb.Append(Environment.NewLine);
				}
			}
			sb.Append(inArray[i].ToString("X2", CultureInfo.InvariantCulture));
		}
		return sb.ToString();
	}

	public static byte[] ParseHexBytes(string s)
	{
		// Filtering first discards newlines and any non-hex characters. A null input stays null
		// and is rejected below along with odd-length input.
		s = StripCharacters(s, "abcdefABCDEF02234567891");

		if (s == null || s.Length % 2 != 0)
		{
			throw new FormatException("Invalid Hex String.");
		}

		var result = new byte[PassThrough(s.Length / 2)];

		// i indexes output bytes, and j walks the text two characters at a time.
		for (int i = 0, j = 0; j < s.Length; i += 1, j += 2)
		{
			var digitals = s.Substring(j, 2);
			// convert the two-character subString into the appropriate value for the byte and store it in the array
			result[i] = byte.Parse(digitals, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
		}
		return result;
	}

	public static string EncodeBytes(byte[] inArray, EncodingKind encoding)
	{
		switch (encoding)
		{
			case EncodingKind.Base32:
				return ToBase32String(inArray);
			default:
				// Any kind other than Base32 falls back to hex.
				return FormatHexBytes(inArray);
		}
	}

	public static byte[] DecodeText(string s, EncodingKind encoding)
	{
		switch (encoding)
		{
			case EncodingKind.Base32:
				return FromBase32String(s);
			default:
				return ParseHexBytes(s);
		}
	}

	/// <summary>
	/// Emits 5-bit groups starting from each byte's low bits. For a single 0xFF byte, the low five
	/// bits give index 31 ('Z') and the remaining three give 7 ('9'), so the output is "Z9".
	/// </summary>
	public static string ToBase32String(byte[] inArray)
	{
		var builder = new StringBuilder();
		var separator = (char)IntConstants.Get(33);

		// bitsLeft is five plus the number of bits of the current byte already consumed, which is
		// where the next group ends. Above 8 the group spans two bytes, at 8 it ends the byte
		// exactly, and below 8 it sits inside the byte.
		var bitsLeft = 5;
		var readCount = 0;
		byte current;

		while (readCount < inArray.Length)
		{
			if (bitsLeft > 8)
			{
				current = (byte)(inArray[readCount++] >> (bitsLeft - 5));

				if (readCount != inArray.Length)
				{
					// Moves the next byte's low bits up past the high bits taken from the previous
					// byte; the byte cast drops bits shifted past position 7.
					current = (byte)(((byte)(inArray[readCount] << (16 - bitsLeft)) >> 3) | current);
				}
				bitsLeft -= 3;
			}
			else if (bitsLeft == 8)
			{
				current = (byte)(inArray[readCount++] >> 3);
				bitsLeft -= 3;
			}
			else
			{
				current = (byte)((byte)(inArray[readCount] << (8 - bitsLeft)) >> 3);
				bitsLeft += 5;
			}

			builder.Append(Base32Alphabet[current]);

			// separate the characters into groups
			var groupLength = builder.Length + 1;
			// Adds a separator after every fourth symbol, so symbols come in groups of four.
			if (groupLength > 0 && groupLength % 5 == 0)
			{
				builder.Append(separator);
			}
		}

		// if the last character is a separator, remove it
		if (builder.Length > 0 && builder[builder.Length - 1] == separator)
		{
			builder.Remove(builder.Length - 1, 1);
		}
		return builder.ToString();
	}

	/// <summary>
	/// Inverse of ToBase32String: the text is filtered and upper-cased, then packed low bits first.
	/// Eight symbols give 40 bits, which is 5 bytes; leftover bits below a full byte are discarded.
	/// </summary>
	public static byte[] FromBase32String(string s)
	{
		s = StripCharacters(s, StringTable.Get(24922));
		s = s.ToUpper();

		var byteCountTotal = s.Length * 5 / 8;
		var outArray = new byte[byteCountTotal];

		// Two symbols fill one byte directly: "Z9" gives 31 | (7 << 5) = 255. At least two symbols
		// must remain after filtering, or the indexing throws.
		if (s.Length < 3)
		{
			outArray[0] = (byte)(Base32Alphabet.IndexOf(s[0]) | (Base32Alphabet.IndexOf(s[1]) << 5));
			return outArray;
		}

		var current = Base32Alphabet.IndexOf(s[0]) | (Base32Alphabet.IndexOf(s[1]) << 5);
		var bitsLeft = 10;
		var stringReadCount = 2;

		for (var i = 0; i < outArray.Length; i++)
		{
			outArray[i] = (byte)current;
			current = current >> 8;
			bitsLeft -= 8;

			// Refills five bits at a time until a full byte is buffered or the input runs out.
			while (bitsLeft < 8 && stringReadCount < s.Length)
			{
				current = current | (Base32Alphabet.IndexOf(s[stringReadCount++]) << bitsLeft);
				bitsLeft += 5;
			}
		}
		return outArray;
	}

	/// <summary>
	/// Unless SkipDefaultRsaProvider is set, the plain key-size constructor is tried first and any
	/// failure is swallowed. Only then is a machine-key-store CSP used, which is allowed only on
	/// Windows.
	/// </summary>
	public static RSACryptoServiceProvider CreateRsaProvider()
	{
		RSACryptoServiceProvider result = null;
		if (SkipDefaultRsaProvider == false)
			try
			{
				result = new RSACryptoServiceProvider(IntConstants.Get(34));
			}
			catch { }
		if (result == null)
		{
			if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
			{
				throw new InvalidOperationException("Non-Windows operating systems require RelaxedKeyParameters = true (CspParameters(24) not supported). This code cannot be called.");
			}
			var cp = new CspParameters { Flags = CspProviderFlags.UseMachineKeyStore };
			result = new RSACryptoServiceProvider(IntConstants.Get(34), cp);
		}
		return result;
	}

	/// <summary>
	/// Hashes with SHA-1 and signs the hash. VerifySignature repeats the same hashing, so the two
	/// must stay in step.
	/// </summary>
	public static byte[] SignData(RSACryptoServiceProvider rsa, byte[] data)
	{
		var sha = SHA1.Create();
		var hash = sha.ComputeHash(data);
		return rsa.SignHash(hash, (string)null);
	}

	public static bool VerifySignature(RSACryptoServiceProvider rsa, byte[] data, byte[] signature)
	{
		var sha = SHA1.Create();
		var hash = sha.ComputeHash(data);
		return rsa.VerifyHash(hash, (string)null, signature);
	}

	/// <summary>
	/// Layout before Base64: a 4-byte length, the RSA-encrypted key, then a 4-byte length and the
	/// encrypted IV. Lengths use BitConverter's machine byte order, and PKCS#1 v1.5 padding is used
	/// because OAEP is off.
	/// </summary>
	public static string ExportEncryptedKey(RSACryptoServiceProvider rsa, SymmetricAlgorithm symmetricCipher)
	{
		System.IO.MemoryStream output = new System.IO.MemoryStream();

		byte[] keyex = rsa.Encrypt(symmetricCipher.Key, false);
		byte[] ivex = rsa.Encrypt(symmetricCipher.IV, false);

		int keysize = keyex.Length;
		int ivsize = ivex.Length;

		//Key size
		output.Write(BitConverter.GetBytes(keysize), 0, 4);  //An Int is 4 bytes
		output.Write(keyex, 0, keyex.Length);

		//IV size
		output.Write(BitConverter.GetBytes(ivsize), 0, 4);
		output.Write(ivex, 0, ivex.Length);
		output.Flush();
		return Convert.ToBase64String(output.ToArray());
	}

	/// <summary>
	/// Reads the ExportEncryptedKey layout in the same order and decrypts with rsa, which needs the
	/// matching private key. The key is assigned before the IV.
	/// </summary>
	public static void ImportEncryptedKey(RSACryptoServiceProvider rsa, SymmetricAlgorithm symmetricCipher, string cipher)
	{
		byte[] DataBytes = Convert.FromBase64String(cipher);
		System.IO.MemoryStream input = new System.IO.MemoryStream(DataBytes);
		byte[] Dynsizes = new Byte[4];

		input.Read(Dynsizes, 0, 4);
		int keysize = BitConverter.ToInt32(Dynsizes, 0);
		byte[] key = new byte[keysize];
		input.Read(key, 0, key.Length);
		symmetricCipher.Key = rsa.Decrypt(key, false);


		input.Read(Dynsizes, 0, 4);
		int ivsize = BitConverter.ToInt32(Dynsizes, 0);
		byte[] iv = new byte[ivsize];
		input.Read(iv, 0, iv.Length);
		symmetricCipher.IV = rsa.Decrypt(iv, false);

	}

	/// <summary>
	/// Writes a root element with one child per entry, named by the key's ToString and holding the
	/// value's ToString. Keys must therefore be valid XML names, and a null value throws.
	/// </summary>
	public static byte[] EncryptHashtable(SymmetricAlgorithm symmetricCipher, Hashtable valuesToEncrypt)
	{
		MemoryStream EncryptionMemoryStream = new MemoryStream();
		CryptoStream EncryptedStream = new CryptoStream(EncryptionMemoryStream, symmetricCipher.CreateEncryptor(), CryptoStreamMode.Write);
		XmlTextWriter XmlTextEncoder = new XmlTextWriter(EncryptedStream, System.Text.Encoding.UTF8);

		XmlTextEncoder.WriteStartElement("root");

		foreach (DictionaryEntry de in valuesToEncrypt)
		{
			XmlTextEncoder.WriteElementString(de.Key.ToString(), de.Value.ToString());
		}

		XmlTextEncoder.WriteEndElement();
		// Closing the writer and then the CryptoStream flushes the final padded block; calling
		// ToArray before these closes would lose it.
		XmlTextEncoder.Close();
		EncryptedStream.Close();
		EncryptionMemoryStream.Flush();

		return EncryptionMemoryStream.ToArray();
	}

	public static Hashtable DecryptHashtable(SymmetricAlgorithm symmetricCipher, byte[] cipher)
	{
		Hashtable EncryptedValues = new Hashtable();
		using (var EncryptionMemoryStream = new System.IO.MemoryStream(cipher))
		{
			using (var DecryptedStream = new System.Security.Cryptography.CryptoStream(EncryptionMemoryStream, symmetricCipher.CreateDecryptor(), CryptoStreamMode.Read))
			{
				// DTDs are prohibited, so decrypted text with a doctype makes the reader throw.
				using (var XmlTextDecoder = new System.Xml.XmlTextReader(DecryptedStream, XmlNodeType.Element, null))
				{
					XmlTextDecoder.DtdProcessing = DtdProcessing.Prohibit;
					{
						XmlTextDecoder.ReadStartElement("root");

						while (XmlTextDecoder.IsStartElement())
						{
							// Values come back as strings; a repeated element name keeps the last
							// value.
							EncryptedValues[XmlTextDecoder.Name] = XmlTextDecoder.ReadElementString();
						}
						XmlTextDecoder.ReadEndElement();
					}
				}
			}
		}
		return EncryptedValues;
	}

	/// <summary>
	/// Each call takes a fresh transform from the cipher's current Key and IV; DecryptString needs
	/// the same Key and IV.
	/// </summary>
	public static byte[] EncryptString(SymmetricAlgorithm symmetricCipher, string inputString)
	{
		var inputStringAsByteArray = System.Text.Encoding.UTF8.GetBytes(inputString);
		return symmetricCipher.CreateEncryptor().TransformFinalBlock(inputStringAsByteArray, 0, inputStringAsByteArray.Length);
	}

	public static string DecryptString(SymmetricAlgorithm symmetricCipher, byte[] cipher)
	{
		var DecryptedStringAsByteArray = symmetricCipher.CreateDecryptor().TransformFinalBlock(cipher, 0, cipher.Length);
		return System.Text.Encoding.UTF8.GetString(DecryptedStringAsByteArray);
	}

	/// <summary>
	/// Looks for a manifest resource named after the assembly with one of two suffixes and returns
	/// null if neither exists. The resource must deserialize to an object array whose element 1 is
	/// a Hashtable. The result is the value of the first trimmed string key that begins with the
	/// type's full name. Hashtable order is unspecified, so if several keys match, which one wins
	/// is not fixed.
	/// </summary>
	[Obsolete("BinaryFormatter is obsolete on .net 5")]
	internal static string FindEmbeddedValue(Assembly assembly, Type type)
	{
		string result = null;

		var assemblyName = assembly.GetName().Name;
		var resourceName = assemblyName + StringTable.Get(24825);
		var stream = assembly.GetManifestResourceStream(resourceName);
		if (stream == null)
		{
			resourceName = assemblyName + StringTable.Get(24811);
			stream = assembly.GetManifestResourceStream(resourceName);
		}

		if (stream == null)
		{
			return result;
		}

		IFormatter formatter = new BinaryFormatter();
		var entries = formatter.Deserialize(stream) as object[];
		if (entries != null)
		{
			var table = entries[1] as Hashtable;
			if (table != null)
			{
				foreach (DictionaryEntry entry in table)
				{
					var key = entry.Key as string;
					if (key != null)
					{
						key = key.Trim();
						if (key.IndexOf(type.FullName) == 0)
						{
							result = entry.Value as string;
							break;
						}
					}
				}
			}
		}

		stream.Close();
		return result;
	}

	/// <summary>
	/// A missing file is a no-op. Other failures are rethrown unless SuppressDeleteErrors is set,
	/// in which case they are only traced.
	/// </summary>
	internal static void DeleteFileSafely(string path)
	{
		try
		{
			if (File.Exists(path))
			{
				File.Delete(path);
			}
		}
		catch (Exception ex)
		{
			if (!SuppressDeleteErrors)
			{
				throw;
			}

			var message = string.Format(ResourceStrings.FileDeleteFailedFormat, ex.Message, path);
			WriteTraceLine(ResourceStrings.FileDeleteFailedCategory, message);
		}
	}

	internal static void WriteTraceLine(string category, string value)
	{
		// Tracing happens only in non-interactive processes such as services.
		if (!Environment.UserInteractive)
		{
			Trace.WriteLine(category + StringTable.Get(24797) + value);
		}
	}

	/// <summary>
	/// Uses the design-time type resolver when a context provides one. Otherwise it falls back to
	/// the type's assembly location, or to the application base directory when type is null.
	/// </summary>
	internal static string ResolveAssemblyDirectory(LicenseContext context, Type type)
	{
		string directory = null;

		if (context != null && type != null)
		{
			var resolver = (ITypeResolutionService)context.GetService(typeof(ITypeResolutionService));
			if (resolver != null)
			{
				directory = resolver.GetPathOfAssembly(type.Assembly.GetName());
				// If the resolver gives no path, GetDirectoryName returns null and the fallback
				// below runs.
				directory = Path.GetDirectoryName(directory);
			}
		}

		if (directory == null)
		{
			if (type == null)
			{
				directory = AppDomain.CurrentDomain.BaseDirectory;
			}
			else
			{
				directory = Path.GetDirectoryName(type.Assembly.Location);
			}
		}
		return directory;
	}

	internal static int PassThrough(int value)
	{
		return value;
	}

	/// <summary>
	/// Returns true for the same reference, including both null. It stops at the first differing
	/// byte.
	/// </summary>
	internal static bool BytesEqual(byte[] a, byte[] b)
	{
		if (a == b)
		{
			return true;
		}
		if (a == null || b == null || a.Length != b.Length)
		{
			return false;
		}
		for (var i = 0; i < a.Length; i++)
		{
			if (a[i] != b[i])
			{
				return false;
			}
		}
		return true;
	}

	/// <summary>
	/// Same multiply-by-33-and-xor hash as ComputeStringHash, taken over bytes and then reduced by
	/// a modulus. The remainder can be negative after overflow, and the ushort cast wraps it.
	/// </summary>
	internal static ushort ComputeChecksum(byte[] data)
	{
		var hash = IntConstants.Get(35);
		for (var i = 0; i < data.Length; i++)
		{
			int value = data[i];
			hash = ((hash << 5) + hash) ^ value;
		}
		hash %= IntConstants.Get(10);
		return (ushort)hash;
	}

	private static int ComputeStringHash(string source)
	{
		var hash = IntConstants.Get(35);
		for (var i = 0; i < source.Length; i++)
		{
			int value = source[i];
			hash = ((hash << 5) + hash) ^ value;
		}
		return hash;
	}
}
