namespace Oblatix.ManicTime.Shared.TimeProviders;

public class Clock(TimeProvider timeProvider)
{
    public static readonly Clock System = new(TimeProvider.System);

    /// <summary>
    /// Local time, with DateTimeKind Unspecified, as DateTimeOffset.DateTime gives.
    /// </summary>
    public DateTime DateTimeNow() => timeProvider.GetLocalNow().DateTime;
}
