namespace Oblatix.ManicTime.Shared.StartupServices;

/// <summary>
/// A service started when the host starts and stopped when it stops.
/// </summary>
public interface IStartupService
{
    Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken);

    Task StopAsync(CancellationToken cancellationToken);
}

/// <summary>
/// A start that did not succeed carries its error.
/// </summary>
public record StartupServiceStartResult(string Error)
{
    public static readonly StartupServiceStartResult Ok = new((string)null);
}

/// <summary>
/// Starts every registered IStartupService in order with the host, and stops them in reverse order.
/// </summary>
public class StartupServicesHost(IEnumerable<IStartupService> startupServices, ILogger<StartupServicesHost> logger) : IHostedService
{
    public async Task StartAsync(CancellationToken cancellationToken)
    {
        foreach (var service in startupServices)
        {
            var result = await service.StartAsync(cancellationToken);
            if (result.Error != null)
                logger.LogError("{Service} did not start: {Error}", service.GetType().Name, result.Error);
        }
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        foreach (var service in startupServices.Reverse())
            await service.StopAsync(cancellationToken);
    }
}
