using Oblatix.ManicTime.Shared.Teams;

namespace Oblatix.ManicTime.Server.PrimaryTeams;

public static class PrimaryTeamExtensions
{
    public static bool CanBePrimaryTeamForUser(this Team team, int userId)
        => team.Members.Any(a => a.UserId == userId &&
            a.EnvironmentId == null); // Left only global team memberships for this feature
}
