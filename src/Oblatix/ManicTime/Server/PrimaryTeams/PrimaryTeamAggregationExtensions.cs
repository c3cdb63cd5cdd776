using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.PrimaryTeams;

public static class PrimaryTeamAggregationExtensions
{
    public static IEnumerable<IGrouping<Team, T>> GroupByPrimaryTeam<T>(this IEnumerable<T> source, Func<T, ServerUser> getUser, IReadOnlyDictionary<int, Team> teamById)
        => source.GroupByPrimaryTeam(a =>
        {
            ServerUser user = getUser(a);
            // Users without a primary team id, or with an id missing from teamById, map to null
            // and are dropped by the overload below.
            return user?.PrimaryTeamId == null ? null : teamById.GetValueOrDefault(user.PrimaryTeamId.Value);
    });

    public static IEnumerable<IGrouping<Team, T>> GroupByPrimaryTeam<T>(this IEnumerable<T> source, Func<T, Team> getPrimaryTeam)
        => source
            .Select(a => (Item: a, Team: getPrimaryTeam(a)))
            .Where(a => a.Team != null)
            .GroupBy(a => a.Team, a => a.Item);
}
