using Oblatix.ManicTime.Shared.Timelines;

namespace Oblatix.ManicTime.Shared.Tagging;

public enum TagMode
{
    /// <summary>
    /// Tags are imported as they are.
    /// </summary>
    None,
}

/// <summary>
/// Copies the tags of one timeline into another.
/// </summary>
public class TagImportService(ITimelineService timelineService)
{
    /// <summary>
    /// The target gains the source's tags it does not hold yet.
    /// </summary>
    public async Task ImportFromTimelineAsync(Timeline target, Timeline source, TagMode tagMode, CancellationToken cancellationToken)
    {
        var current = await timelineService.GetTimelineAsync(target.TimelineKey, cancellationToken) ?? target;
        await timelineService.SaveTimelineAsync(current with { Tags = current.Tags.Union(source.Tags).ToArray() }, cancellationToken);
    }
}
