using System.Security.Cryptography;
using System.Text;
using Oblatix.ManicTime.Server.ProductivityAndCategories.AutomaticCategoryAssignment.WebCat.ApiKeyProvider;
using Microsoft.Extensions.DependencyInjection;

/// <summary>
/// Resolves the key in this order: no license gives null; a license with a source gives
/// a hash of its key; otherwise the value comes from the stored-document fingerprint.
/// </summary>
internal class WebCatApiKeyHashProvider : IWebCatApiKeyProvider
{
    private readonly LicenseService _licenseService;
    private readonly DocumentFingerprintService _documentFingerprintService;
    private readonly HashAlgorithm _hasher = MD5.Create();

    public WebCatApiKeyHashProvider(IServiceProvider rootServiceProvider)
    {
        _licenseService = rootServiceProvider.GetRequiredService<LicenseService>();
        _documentFingerprintService = rootServiceProvider.GetRequiredService<DocumentFingerprintService>();
    }

    public async Task<string> GetApiKeyHashAsync()
    {
        LicenseLimits license = _licenseService.GetLicense();
        // Null means automatic category assignment is not available: there is no license.
        if (license == null)
            return null;
        // A license whose source is not the default value uses its own key. The result is Base64
        // of the MD5 hash of the UTF-8 bytes.
        if (license.LicenseId.Kind != default)
            return Convert.ToBase64String(_hasher.ComputeHash(Encoding.UTF8.GetBytes(license.LicenseId.Key)));

        return await _documentFingerprintService.GetFingerprintAsync();
    }
}
