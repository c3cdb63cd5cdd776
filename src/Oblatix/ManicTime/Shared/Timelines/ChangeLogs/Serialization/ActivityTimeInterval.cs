namespace Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Serialization;

/// <summary>
/// The time of an activity: a start and an end that is not before it.
/// </summary>
public record ActivityTimeInterval(DateTimeOffset Start, DateTimeOffset End)
{
    public static ActivityTimeInterval CreateValidOrNull(DateTimeOffset? start, DateTimeOffset? end)
        => start == null || end == null || end < start ? null : new ActivityTimeInterval(start.Value, end.Value);

    public KeyValuePair<string, object> CreateFieldValue() => new("timeInterval", this);
}
