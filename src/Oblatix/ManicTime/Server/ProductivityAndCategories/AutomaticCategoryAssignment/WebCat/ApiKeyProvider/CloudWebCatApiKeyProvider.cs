using Oblatix.ManicTime.Shared.AppSettings;
using Microsoft.Extensions.Logging;

namespace Oblatix.ManicTime.Server.ProductivityAndCategories.AutomaticCategoryAssignment.WebCat.ApiKeyProvider;

/// <summary>
/// This implementation loads the API key from app settings on first request. When app settings are changed, api key is loaded again on next API key request.
/// <para>
/// This implementation does not check the API key, leaving that responsibility to api consumer - all requests will fail if API key is not correct.
/// </para>
/// </summary>
public class CloudWebCatApiKeyProvider : IWebCatApiKeyProvider, IDisposable
{
    private readonly GlobalAppSettings _appSettings; // all properties must be accessed within _syncRoot lock
    private readonly ILogger<CloudWebCatApiKeyProvider> _logger; // all properties must be accessed within _syncRoot lock
    private readonly IDisposable _appSettingsSubscription;
    private readonly object _syncRoot = new();

    private bool _refreshApiKey = true; // all properties must be accessed within _syncRoot lock
    private string _apiKey; // all properties must be accessed within _syncRoot lock

    public CloudWebCatApiKeyProvider(GlobalAppSettings appSettings, ILogger<CloudWebCatApiKeyProvider> logger)
    {
        _appSettings = appSettings;
        _logger = logger;
        // The subscription only marks the cached key stale. The new value is read lazily on the
        // next request, so a settings change costs nothing until the key is actually needed.
        _appSettingsSubscription = appSettings.Subscribe(OnAppSettingsChanged);
    }

    public Task<string> GetApiKeyHashAsync()
    {
        lock (_syncRoot)
        {
            // Settings are re-read only after construction or after a change notification. Every
            // other call returns the cached value under the lock.
            if (_refreshApiKey)
            {
                string originalApiKey = _apiKey;
                _apiKey = _appSettings.GetSnapshot().Get<string>("automaticCategoryAssignment.apiKey");
                // Logs only when the value differs from the previous one, so repeated refreshes
                // with an unchanged key stay silent.
                if (_apiKey != originalApiKey)
                    _logger.LogInformation(_apiKey == "" ? "WebCat API key is not set" : "WebCat API key has been set");
                _refreshApiKey = false;
            }

            return Task.FromResult(_apiKey);
        }
    }

    public void Dispose()
    {
        _appSettingsSubscription.Dispose();
    }

    private void OnAppSettingsChanged(IGlobalAppSettingsSnapshot snapshot)
    {
        // Setting the flag under the same lock keeps it from being cleared by a request that is
        // reading the old snapshot at the same moment.
        lock (_syncRoot)
            _refreshApiKey = true;
    }
}
