namespace Oblatix.ManicTime.Shared.DocumentDb;

public record DocumentMetadata(string DocumentType, string DocumentId, DateTime UpdatedUtcTime);

/// <summary>
/// Selects documents of a type: all of them, or those with the given ids.
/// </summary>
public record DocumentQuery(string[] DocumentIds = null)
{
    public static readonly DocumentQuery All = new();
}

/// <summary>
/// Documents by type and id, kept in memory; each save stamps the document's update time.
/// </summary>
public class DocumentDatabase(TimeProvider timeProvider)
{
    private readonly Dictionary<(string Type, string Id), (DocumentMetadata Metadata, string Content)> _documents = new();

    public Task<DocumentMetadata> SaveAsync(string documentType, string documentId, string content, CancellationToken cancellationToken)
    {
        var metadata = new DocumentMetadata(documentType, documentId, timeProvider.GetUtcNow().UtcDateTime);
        lock (_documents)
            _documents[(documentType, documentId)] = (metadata, content);
        return Task.FromResult(metadata);
    }

    public async IAsyncEnumerable<DocumentMetadata> GetMetadataAsync(string documentType, DocumentQuery query, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken)
    {
        DocumentMetadata[] found;
        lock (_documents)
            found = _documents.Values.Select(a => a.Metadata)
                .Where(a => a.DocumentType == documentType && (query.DocumentIds == null || query.DocumentIds.Contains(a.DocumentId)))
                .ToArray();
        foreach (var metadata in found)
        {
            cancellationToken.ThrowIfCancellationRequested();
            yield return metadata;
        }
        await Task.CompletedTask;
    }
}
