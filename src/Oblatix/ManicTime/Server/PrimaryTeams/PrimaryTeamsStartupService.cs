using Oblatix.ManicTime.Shared.StartupServices;

namespace Oblatix.ManicTime.Server.PrimaryTeams;

public class PrimaryTeamsStartupService(PrimaryTeamUpdaterScheduler primaryTeamUpdaterScheduler, PrimaryTeamSavedObserver primaryTeamSavedObserver) : IStartupService
{
    public Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
    {
        // Performs an initial update shortly after startup, independent of any team saves.
        primaryTeamUpdaterScheduler.Schedule(TimeSpan.FromSeconds(10));
        primaryTeamSavedObserver.Start();
        return Task.FromResult(StartupServiceStartResult.Ok);
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        // The observer is stopped first so no new schedules arrive while the scheduler is shutting
        // down.
        primaryTeamSavedObserver.Stop();
        await primaryTeamUpdaterScheduler.StopAsync();
    }
}
