using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Server.Licensing;
using Xunit;

namespace Backend.Tests;

public class LicenseTests
{
    private const string Url = "/ui-api/license";

    /// <summary>
    /// Key text in the validator's layout, signed with a key pair the test makes: not a licence key.
    /// </summary>
    private static string SignedWithOtherKey(string licenseName)
    {
        var payload = Encoding.UTF8.GetBytes("license|25||Standard");
        using var rsa = new RSACryptoServiceProvider(2048);
        // The signature covers the licence name and a newline ahead of the payload, so the
        // signature is tied to that name.
        var signature = CryptoHelpers.SignData(rsa, Encoding.UTF8.GetBytes(licenseName + "\n").Concat(payload).ToArray());
        // The layout is a two-byte payload length in host byte order (from BitConverter), then the
        // payload, then the signature, all written as hex.
        return CryptoHelpers.FormatHexBytes(BitConverter.GetBytes((ushort)payload.Length).Concat(payload).Concat(signature).ToArray());
    }

    [Fact]
    public async Task View_shows_nothing_until_the_trial_is_chosen()
    {
        using var server = new TestServer();
        var client = server.Client();
        Assert.Equal(HttpStatusCode.NoContent, (await client.GetAsync(Url)).StatusCode);
        Assert.Null(server.Get<LicenseService>().GetLicense());

        (await client.PostAsJsonAsync(Url, new { licenseType = "trial" })).EnsureSuccessStatusCode();

        var body = JObject.Parse(await client.GetStringAsync(Url));
        Assert.Equal("trial", (string)body["licenseType"]);
        Assert.Equal(LicenseLimits.TrialSeatCount, (int)body["quantity"]);
        Assert.Equal(LicenseKind.NotSet, server.Get<LicenseService>().GetLicense().LicenseId.Kind);
    }

    [Fact]
    public async Task Check_refuses_every_key_and_answers_empty_without_the_right()
    {
        using var server = new TestServer();
        await server.AddUserAsync("worker");
        var signed = Uri.EscapeDataString(SignedWithOtherKey("Acme"));

        // Non-hex text, a too-short key and a key signed with another key pair must all give the
        // same Invalid message.
        foreach (var key in new[] { "not hex", "00ff", signed })
        {
            var body = JObject.Parse(await server.Client().GetStringAsync($"{Url}/check?licenseName=Acme&licenseKey={key}"));
            Assert.Equal("Invalid", (string)body["errorMessage"]);
        }
        // A user without the right gets a null message rather than a refusal status.
        var empty = JObject.Parse(await server.Client("worker", "secret").GetStringAsync($"{Url}/check?licenseName=Acme&licenseKey={signed}"));
        Assert.Equal(JTokenType.Null, empty["errorMessage"].Type);
    }

    [Fact]
    public async Task Saving_a_licence_is_refused_and_other_types_change_nothing()
    {
        using var server = new TestServer();
        var client = server.Client();

        var refused = await client.PostAsJsonAsync(Url, new { licenseType = "license", licenseName = "Acme", licenseKey = SignedWithOtherKey("Acme") });
        // A key in the right layout is still refused when another key pair signed it.
        Assert.False(refused.IsSuccessStatusCode);
        (await client.PostAsJsonAsync(Url, new { licenseType = "other" })).EnsureSuccessStatusCode();

        // Neither the refused save nor the unknown type stored a licence, so the view is still
        // empty.
        Assert.Equal(HttpStatusCode.NoContent, (await client.GetAsync(Url)).StatusCode);
    }

    [Fact]
    public void Licence_key_text_parses_and_formats()
    {
        var key = LicenseKey.Parse(" Acme \u0007 0A0B \u0007rest");
        Assert.Equal((LicenseKind.Active, "Acme", "0A0B"), (key.Kind, key.Key, key.Checksum));
        Assert.Equal("Acme\u00070A0B", key.Format());
        Assert.Equal(LicenseKey.Empty, LicenseKey.Parse(LicenseKey.Empty.Format()));
        // Text without the separator is not a key, so Parse returns null.
        Assert.Null(LicenseKey.Parse("no separator"));
        Assert.Null(LicenseKey.Parse(" "));
        // A blank checksum formats as an empty string.
        Assert.Equal("", LicenseKey.Create("Acme", " ").Format());
    }

    [Fact]
    public void Licence_key_hash_is_base64_of_md5()
    {
        Assert.Equal(Convert.ToBase64String(MD5.HashData(Encoding.UTF8.GetBytes("key"))), LicenseKeyHashGenerator.GenerateHash("key"));
    }
}
