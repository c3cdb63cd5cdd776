using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.PrimaryTeams;

/// <summary>
/// Brings users' primary teams in line with the teams: a primary team is kept while it can be the
/// user's primary team; otherwise it becomes the first team that can be, or none.
/// </summary>
public class PrimaryTeamUpdater(IUserDatabase userDatabase, TeamDatabase teamDatabase, ILogger<PrimaryTeamUpdater> logger)
{
    public async Task UpdateAsync(CancellationToken cancellationToken)
    {
        var teams = await teamDatabase.GetAllAsync(cancellationToken);
        foreach (var user in await userDatabase.GetUsersAsync(cancellationToken))
        {
            if (teams.Any(a => a.Id == user.PrimaryTeamId && a.CanBePrimaryTeamForUser(user.Id)))
                continue;

            var primaryTeamId = teams.FirstOrDefault(a => a.CanBePrimaryTeamForUser(user.Id))?.Id;
            if (primaryTeamId != user.PrimaryTeamId)
            {
                await userDatabase.SetPrimaryTeamIdAsync(user.Id, primaryTeamId, cancellationToken);
                logger.LogInformation("Primary team of user {UserId} set to {TeamId}", user.Id, primaryTeamId);
            }
        }
    }
}

/// <summary>
/// Runs the primary team update once after a delay; calls made while one is pending join it, and
/// the earlier time of the two counts. Updates run one after another.
/// </summary>
public class PrimaryTeamUpdaterScheduler(PrimaryTeamUpdater primaryTeamUpdater, ILogger<PrimaryTeamUpdaterScheduler> logger)
{
    private readonly object _syncRoot = new();
    private Timer _pending;
    private DateTime _pendingAt;
    private Task _running = Task.CompletedTask;
    private bool _stopped;

    public void Schedule(TimeSpan delay)
    {
        lock (_syncRoot)
        {
            if (_stopped || (_pending != null && _pendingAt <= DateTime.UtcNow + delay))
                return;
            _pending?.Dispose();
            _pendingAt = DateTime.UtcNow + delay;
            _pending = new Timer(_ => Run(), null, delay, Timeout.InfiniteTimeSpan);
        }
    }

    /// <summary>
    /// Drops a pending update and waits for a running one.
    /// </summary>
    public async Task StopAsync()
    {
        Task running;
        lock (_syncRoot)
        {
            _stopped = true;
            _pending?.Dispose();
            _pending = null;
            running = _running;
        }
        await running;
    }

    private void Run()
    {
        lock (_syncRoot)
        {
            _pending?.Dispose();
            _pending = null;
            if (!_stopped)
                _running = UpdateAfterAsync(_running);
        }
    }

    private async Task UpdateAfterAsync(Task previous)
    {
        await previous;
        try
        {
            await primaryTeamUpdater.UpdateAsync(CancellationToken.None);
        }
        catch (Exception e)
        {
            logger.LogError(e, "Primary team update failed");
        }
    }
}
