using Oblatix.ManicTime.Shared;

namespace Oblatix.ManicTime.Server.Plugins.TagCombinationsStore;

/// <summary>
/// A named list of tag combinations offered for tagging.
/// </summary>
public record TagCombinationList(string Name, string[] TagCombinations, int? TenantId);

public class TagCombinationListDatabase : InMemoryStore<TagCombinationList>
{
    public Task DeleteAllForTenantAsync(CancellationToken cancellationToken) => RemoveWhereAsync(a => a.TenantId == CurrentTenantId);
}
