using System.Security.Cryptography;
using System.Text;
using Oblatix.ManicTime.Shared.DocumentDb;

/// <summary>
/// Builds a signed value from the day of the oldest updated categorization document.
/// </summary>
internal class DocumentFingerprintService
{
    private readonly DocumentDatabase _documentDatabase;
    private string _lastValue;
    private bool _initialized;

    private string _key;

    public DocumentFingerprintService(DocumentDatabase documentDatabase)
    {
        _documentDatabase = documentDatabase;
        Initialize();
    }

    private void Initialize()
    {
        _key = "H4sIAAAAAAAACh2IQQqAMAzAXqQv6EsGEZnFLsQUDRN8vSo3GBhLKyivDE7ZLUlwQVUaBMKOSQIO7CMIhB0TBGSkhPKyUkZ5WSlbWbWiP2vNba+50bW3nLKBVJ9qX9JpmUltJCNgsLOiLmq5LDPpDWMEDFZWsgOSpQcteBp+xgAAAA==";
    }

    /// <summary>
    /// Returns API key from database timestamp. If database is empty, returns null.
    /// </summary>
    public async Task<string> GetFingerprintAsync()
    {
        // This code executes once on first request, then caches result
        if (!_initialized)
        {
            // The result is cached even when it is null. Documents stored later do not change the
            // value for the lifetime of this instance.
            string oldestUpdateApiKey = await GetOldestUpdatedDocumentApiKeyAsync();
            _lastValue = oldestUpdateApiKey;
            _initialized = true;
        }

        return _lastValue;
    }

    /// <summary>
    /// Gets API key from oldest updated document. If there are no documents, returns null.
    /// </summary>
    private async Task<string> GetOldestUpdatedDocumentApiKeyAsync()
    {
        // All categorization document metadata is loaded and the earliest UpdatedUtcTime is
        // picked. No documents gives no fingerprint.
        var oldestMetadata = (await _documentDatabase.GetMetadataAsync("CategorizationDocument", DocumentQuery.All, CancellationToken.None).ToArrayAsync().ConfigureAwait(false)).MinBy(a => a.UpdatedUtcTime);
        DateOnly? dateOnly = oldestMetadata == null ? null : DateOnly.FromDateTime(oldestMetadata.UpdatedUtcTime);
        if (dateOnly == null)
            return null;

        // DayNumber counts days from 0001-01-01, so only the date part matters. GetBytes yields 4
        // bytes in the machine's byte order.
        byte[] oldestUpdateDayNumber = BitConverter.GetBytes(dateOnly.Value.DayNumber);
        return Key(oldestUpdateDayNumber);
    }

    private string Key(byte[] data)
    {
        using var hash = new HMACSHA256(Encoding.UTF8.GetBytes(_key));
        byte[] signature = hash.ComputeHash(data);

        // Format is "<Base64 day bytes>.<Base64 HMAC-SHA256 signature>", so the day can be read
        // back and checked against the signature.
        return $"{Convert.ToBase64String(data)}.{Convert.ToBase64String(signature)}";
    }
}
