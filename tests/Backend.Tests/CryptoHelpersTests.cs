using System.Collections;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using Xunit;

namespace Backend.Tests;

public class CryptoHelpersTests
{
    [Fact]
    public void Hex_text_round_trips_and_rejects_an_odd_length()
    {
        // Five bytes make two full pairs and one leftover byte. The expected text breaks the line
        // after every two bytes and ends with a short line.
        var bytes = new byte[] { 0x00, 0x1F, 0xA0, 0xFF, 0x7E };
        var text = CryptoHelpers.EncodeBytes(bytes, EncodingKind.Hex);
        Assert.Equal($"001F{Environment.NewLine}A0FF{Environment.NewLine}7E", text);
        // Lowercase input checks that decoding ignores case and the line breaks that encoding
        // added.
        Assert.Equal(bytes, CryptoHelpers.DecodeText(text.ToLower(), EncodingKind.Hex));
        // Three hex digits cannot make whole bytes.
        Assert.Throws<FormatException>(() => CryptoHelpers.ParseHexBytes("ABC"));
        // Only characters from the allowed set are kept, in their original order.
        Assert.Equal("ab", CryptoHelpers.StripCharacters("a-b!", "ab"));
    }

    [Fact]
    public void Base64_elements_and_rsa_parameters_round_trip_through_xml()
    {
        using var rsa = new RSACryptoServiceProvider(1024);
        var text = new StringBuilder();
        using (var writer = XmlWriter.Create(text, new XmlWriterSettings { OmitXmlDeclaration = true }))
            CryptoHelpers.WriteRsaParameters(rsa, writer, "RSAKeyValue", true);

        using var copy = new RSACryptoServiceProvider();
        using (var reader = XmlReader.Create(new StringReader(text.ToString())))
            CryptoHelpers.ReadRsaParameters(copy, reader, "RSAKeyValue");
        // D is the private exponent, so matching it shows that private parameters survived, not
        // just the public key.
        Assert.Equal(rsa.ExportParameters(true).D, copy.ExportParameters(true).D);

        // The line break inside the content must be ignored by the base64 reader.
        using var element = XmlReader.Create(new StringReader("<V>AQID\nBA==</V>"));
        // The reader must be positioned on the element before it is read.
        element.MoveToContent();
        Assert.Equal(new byte[] { 1, 2, 3, 4 }, CryptoHelpers.ReadNamedBase64Element(element, "V"));
        using var unknown = XmlReader.Create(new StringReader("<RSAKeyValue><X>AA==</X></RSAKeyValue>"));
        // An unexpected child element throws rather than being skipped.
        Assert.Throws<InvalidOperationException>(() => CryptoHelpers.ReadRsaParameters(copy, unknown, "RSAKeyValue"));
    }

    [Fact]
    public void A_signature_verifies_only_for_its_data_and_key()
    {
        using var rsa = new RSACryptoServiceProvider(1024);
        using var other = new RSACryptoServiceProvider(1024);
        var data = Encoding.UTF8.GetBytes("data");
        var signature = CryptoHelpers.SignData(rsa, data);

        Assert.True(CryptoHelpers.VerifySignature(rsa, data, signature));
        // A single changed character must fail verification.
        Assert.False(CryptoHelpers.VerifySignature(rsa, Encoding.UTF8.GetBytes("date"), signature));
        // A valid signature checked with a different key pair must fail.
        Assert.False(CryptoHelpers.VerifySignature(other, data, signature));
    }

    [Fact]
    public void Encrypted_key_exchange_hashtable_and_string_round_trip()
    {
        using var rsa = new RSACryptoServiceProvider(1024);
        using var sender = Aes.Create();
        using var receiver = Aes.Create();
        // The AES key and IV travel wrapped with the RSA key, replacing the receiver's own random
        // key and IV.
        CryptoHelpers.ImportEncryptedKey(rsa, receiver, CryptoHelpers.ExportEncryptedKey(rsa, sender));
        Assert.Equal(sender.Key, receiver.Key);
        Assert.Equal(sender.IV, receiver.IV);

        var table = CryptoHelpers.DecryptHashtable(receiver, CryptoHelpers.EncryptHashtable(sender, new Hashtable { ["Name"] = "Acme", ["Seats"] = 5 }));
        // Values come back as strings, so the integer 5 returns as "5".
        Assert.Equal(("Acme", "5"), (table["Name"], table["Seats"]));
        // The non-ASCII character checks the text encoding in both directions.
        Assert.Equal("tekst ✓", CryptoHelpers.DecryptString(receiver, CryptoHelpers.EncryptString(sender, "tekst ✓")));
    }

    [Fact]
    public void Bytes_equal_compares_contents()
    {
        Assert.True(CryptoHelpers.BytesEqual(new byte[] { 1, 2 }, new byte[] { 1, 2 }));
        Assert.False(CryptoHelpers.BytesEqual(new byte[] { 1, 2 }, new byte[] { 1, 3 }));
        // A null argument gives false rather than throwing.
        Assert.False(CryptoHelpers.BytesEqual(new byte[] { 1 }, null));
    }

    [Fact]
    public void Delete_file_safely_removes_a_file_and_ignores_a_missing_one()
    {
        var path = Path.GetTempFileName();
        CryptoHelpers.DeleteFileSafely(path);
        Assert.False(File.Exists(path));
        // Deleting the file a second time, when it is already gone, must not throw.
        CryptoHelpers.DeleteFileSafely(path);
        // With no type, the directory is the base directory of the app domain. With a type, it is
        // the directory of that type's assembly.
        Assert.Equal(AppDomain.CurrentDomain.BaseDirectory, CryptoHelpers.ResolveAssemblyDirectory(null, null));
        Assert.Equal(Path.GetDirectoryName(typeof(CryptoHelpers).Assembly.Location), CryptoHelpers.ResolveAssemblyDirectory(null, typeof(CryptoHelpers)));
    }

    [Fact]
    public void Licence_object_and_text_provider()
    {
        using var license = new LicenseManagerLicense("KEY", 5, "Acme");
        Assert.Equal(("KEY", 5, "Acme"), (license.LicenseKey, license.SeatCount, license.LicenseeName));
        Assert.Equal("", new TextProvider().GetText());
    }

    [Fact]
    public void Helpers_that_read_the_hidden_tables_stop_at_the_stand_in()
    {
        Assert.Throws<NotSupportedException>(() => CryptoHelpers.ToBase32String(new byte[] { 1 }));
        Assert.Throws<NotSupportedException>(() => CryptoHelpers.FromBase32String("AB"));
        Assert.Throws<NotSupportedException>(() => CryptoHelpers.ComputeChecksum(new byte[] { 1 }));
        Assert.Throws<NotSupportedException>(() => CryptoHelpers.ComputeShardIndex("a"));
        Assert.Throws<NotSupportedException>(() => CryptoHelpers.FindEmbeddedValue(typeof(CryptoHelpers).Assembly, typeof(CryptoHelpers)));
        Assert.IsType<NotSupportedException>(Assert.Throws<TypeInitializationException>(() => ByteTextConverter.DecodeString("A")).InnerException);
        if (!OperatingSystem.IsWindows())
            Assert.Throws<InvalidOperationException>(() => CryptoHelpers.CreateRsaProvider());
    }
}
