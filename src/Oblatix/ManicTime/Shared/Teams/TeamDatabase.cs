using System.Reactive.Subjects;
using Oblatix.ManicTime.Server.Security;

namespace Oblatix.ManicTime.Shared.Teams;

/// <summary>
/// A member of a team; EnvironmentId is set for a membership in one environment only. Operations
/// are what the member may do over the team's other members.
/// </summary>
public record TeamMember(int UserId, string EnvironmentId = null, IReadOnlySet<Operation> Operations = null);

public record Team(int Id, string Name, IReadOnlyList<TeamMember> Members, bool IsDestroyed = false)
{
    public int MemberCount => Members.Count;

    public Team RemoveMember(int userId) => this with { Members = Members.Where(a => a.UserId != userId).ToArray() };
}

public record TeamSaved(Team Team);

public class TeamSearchParameters
{
    public int? MembershipUserId { get; init; }
    public bool IncludeDestroyed { get; init; }
}

/// <summary>
/// Teams kept in memory. Every save is published to the subscribers as a TeamSaved.
/// </summary>
public class TeamDatabase : IObservable<TeamSaved>
{
    private readonly Dictionary<int, Team> _teams = new();
    private readonly Subject<TeamSaved> _saved = new();
    private int _lastId;

    public IDisposable Subscribe(IObserver<TeamSaved> observer) => _saved.Subscribe(observer);

    public Task<Team> SaveAsync(Team team, CancellationToken cancellationToken = default)
    {
        lock (_teams)
        {
            if (team.Id <= 0)
                team = team with { Id = ++_lastId };
            _teams[team.Id] = team;
        }
        _saved.OnNext(new TeamSaved(team));
        return Task.FromResult(team);
    }

    public Task<Team[]> GetAllAsync(CancellationToken cancellationToken = default)
        => Task.FromResult(Where(a => !a.IsDestroyed));

    public Task<Team[]> GetAllWithMemberCountAsync(TeamSearchParameters parameters, CancellationToken cancellationToken = default)
        => Task.FromResult(Where(a => (parameters.IncludeDestroyed || !a.IsDestroyed) &&
                                      (parameters.MembershipUserId == null || a.Members.Any(m => m.UserId == parameters.MembershipUserId))));

    /// <summary>
    /// A team left without its members when they are not asked for; a destroyed team only when asked for.
    /// </summary>
    public Task<Team> GetAsync(int teamId, bool includeMembers, bool includeDestroyed, CancellationToken cancellationToken = default)
    {
        var team = Where(a => a.Id == teamId && (includeDestroyed || !a.IsDestroyed)).SingleOrDefault();
        return Task.FromResult(includeMembers || team == null ? team : team with { Members = [] });
    }

    public Task<int[]> GetUserIdsAsync(int teamId, CancellationToken cancellationToken = default)
        => Task.FromResult(Where(a => a.Id == teamId).SelectMany(a => a.Members).Select(a => a.UserId).Distinct().ToArray());

    /// <summary>
    /// Makes the user a member of exactly the given teams.
    /// </summary>
    public async Task SetUserTeamsAsync(int userId, IEnumerable<int> teamIds, CancellationToken cancellationToken = default)
    {
        var wanted = teamIds.ToHashSet();
        foreach (var team in Where(a => wanted.Contains(a.Id) != a.Members.Any(m => m.UserId == userId)))
        {
            await SaveAsync(wanted.Contains(team.Id)
                ? team with { Members = team.Members.Append(new TeamMember(userId)).ToArray() }
                : team.RemoveMember(userId), cancellationToken);
        }
    }

    /// <summary>
    /// Makes exactly the given users members of the team; members kept keep their membership.
    /// </summary>
    public async Task SetTeamUsersAsync(int teamId, IEnumerable<int> userIds, CancellationToken cancellationToken = default)
    {
        var wanted = userIds.ToHashSet();
        foreach (var team in Where(a => a.Id == teamId))
        {
            var kept = team.Members.Where(a => wanted.Contains(a.UserId)).ToArray();
            await SaveAsync(team with { Members = kept.Concat(wanted.Except(kept.Select(a => a.UserId)).Select(a => new TeamMember(a))).ToArray() }, cancellationToken);
        }
    }

    private Team[] Where(Func<Team, bool> predicate)
    {
        lock (_teams)
            return _teams.Values.Where(predicate).OrderBy(a => a.Id).ToArray();
    }
}
