using System.Reactive.Linq;
using Oblatix.ManicTime.Shared.Teams;
using static Oblatix.ManicTime.Shared.Schedulers;

namespace Oblatix.ManicTime.Server.PrimaryTeams;

public class PrimaryTeamSavedObserver(IObservable<TeamSaved> teamSavedObservable, PrimaryTeamUpdaterScheduler primaryTeamUpdaterScheduler)
{
    private IDisposable _subscription;

    public void Start()
    {
        // Start is idempotent. A second call keeps the existing subscription instead of adding
        // another.
        if (_subscription != null)
            return;
        _subscription = teamSavedObservable
            .ObserveOn(TaskPool)
            .Subscribe(_ => primaryTeamUpdaterScheduler.Schedule(TimeSpan.FromSeconds(1)));
            // delay so multiple team updates could be batched together.
    }

    public void Stop()
    {
        _subscription?.Dispose();
        _subscription = null;
    }
}
