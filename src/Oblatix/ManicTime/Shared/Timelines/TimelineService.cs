namespace Oblatix.ManicTime.Shared.Timelines;

public record TimelineTag(DateTime StartTime, DateTime EndTime, string Name);

/// <summary>
/// A user's timeline of one schema, with the tags recorded in it.
/// </summary>
public record Timeline(string TimelineKey, int OwnerId, string SchemaName, IReadOnlyList<TimelineTag> Tags);

public interface ITimelineService
{
    Task<Timeline[]> GetTimelinesAsync(CancellationToken cancellationToken);

    Task<Timeline> GetTimelineAsync(string timelineKey, CancellationToken cancellationToken);

    Task SaveTimelineAsync(Timeline timeline, CancellationToken cancellationToken);

    Task DeleteTimelineAsync(string timelineKey, string reason, int? deletedByUserId, CancellationToken cancellationToken);
}

/// <summary>
/// Timelines kept in memory.
/// </summary>
public class TimelineService(ILogger<TimelineService> logger) : ITimelineService
{
    /// <summary>
    /// The dictionary is its own lock. Every member takes that lock, so any new access to it must
    /// take it too.
    /// </summary>
    private readonly Dictionary<string, Timeline> _timelines = new();

    public Task<Timeline[]> GetTimelinesAsync(CancellationToken cancellationToken)
    {
        // ToArray copies the values while the lock is held, so callers can enumerate the result
        // while other saves or deletes run.
        lock (_timelines)
            return Task.FromResult(_timelines.Values.ToArray());
    }

    public Task<Timeline> GetTimelineAsync(string timelineKey, CancellationToken cancellationToken)
    {
        // An unknown key gives null rather than an exception.
        lock (_timelines)
            return Task.FromResult(_timelines.GetValueOrDefault(timelineKey));
    }

    public Task SaveTimelineAsync(Timeline timeline, CancellationToken cancellationToken)
    {
        // A save replaces any timeline with the same key. There is no version check, so the last
        // save wins.
        lock (_timelines)
            _timelines[timeline.TimelineKey] = timeline;
        return Task.CompletedTask;
    }

    public Task DeleteTimelineAsync(string timelineKey, string reason, int? deletedByUserId, CancellationToken cancellationToken)
    {
        lock (_timelines)
        {
            // Only an actual removal is logged. Deleting an unknown key does nothing.
            if (_timelines.Remove(timelineKey))
                logger.LogInformation("Timeline {TimelineKey} deleted by {UserId}: {Reason}", timelineKey, deletedByUserId, reason);
        }
        return Task.CompletedTask;
    }
}
