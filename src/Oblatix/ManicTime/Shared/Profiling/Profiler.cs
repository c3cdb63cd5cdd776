using System.Diagnostics;

namespace Oblatix.ManicTime.Shared.Profiling;

/// <summary>
/// Times a piece of work as a System.Diagnostics activity; null when nothing listens.
/// </summary>
public static class Profiler
{
    private static readonly ActivitySource Source = new("Backend");

    public static IDisposable Task(string name) => Source.StartActivity(name);
}
