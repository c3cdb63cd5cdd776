using Microsoft.Extensions.DependencyInjection;
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.MyTimelines;
using Oblatix.ManicTime.Server.PrimaryTeams;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.ServerTagging;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;
using Xunit;

namespace Backend.Tests;

public class TeamsAndTimelinesTests
{
    private static readonly TimelineTag TagA = new(new DateTime(2026, 1, 1, 9, 0, 0), new DateTime(2026, 1, 1, 10, 0, 0), "Project A");
    private static readonly TimelineTag TagB = new(new DateTime(2026, 1, 2, 9, 0, 0), new DateTime(2026, 1, 2, 11, 0, 0), "Project B");

    /// <summary>
    /// Runs code as user 1 holding only the given operations. Dispose the result to leave that
    /// context.
    /// </summary>
    private static IDisposable ActAs(TestServer server, params Operation[] operations)
        => server.Get<IUserContextScopeFactory>().Create(new UserContext(new ServerUser { Id = 1 }, new AuthorizationToken(operations.ToHashSet()), null));

    [Fact]
    public async Task Merge_moves_the_tags_into_the_owners_server_tag_timeline_and_deletes_the_source()
    {
        using var server = new TestServer();
        var timelines = server.Get<ITimelineService>();
        // The merge target is the server-tag timeline of the source's owner, here owner 5.
        await timelines.SaveTimelineAsync(new Timeline("server-tags-5", 5, ServerTagTimelineService.SchemaName, [TagA]), default);
        await timelines.SaveTimelineAsync(new Timeline("tags-5", 5, "Tags", [TagA, TagB]), default);

        using (ActAs(server, Operation.EditTimelines))
            await server.Get<MyTimelinesControllerService>().MergeTimelineIntoServerTagTimelineAsync("tags-5", default);

        // TagA was already in the target and is not added twice.
        Assert.Equal(new[] { TagA, TagB }, (await timelines.GetTimelineAsync("server-tags-5", default)).Tags);
        Assert.Null(await timelines.GetTimelineAsync("tags-5", default));
    }

    [Fact]
    public async Task Merge_refuses_an_unknown_source_a_missing_target_the_same_timeline_and_the_unauthorized()
    {
        using var server = new TestServer();
        var timelines = server.Get<ITimelineService>();
        await timelines.SaveTimelineAsync(new Timeline("server-tags-5", 5, ServerTagTimelineService.SchemaName, [TagA]), default);
        await timelines.SaveTimelineAsync(new Timeline("tags-6", 6, "Tags", [TagB]), default);
        var service = server.Get<MyTimelinesControllerService>();

        using (ActAs(server, Operation.EditTimelines))
        {
            await Assert.ThrowsAsync<NotFoundException>(() => service.MergeTimelineIntoServerTagTimelineAsync("unknown", default));
            // Owner 6 has no server-tag timeline, so the merge is refused.
            await Assert.ThrowsAsync<OperationValidationException>(() => service.MergeTimelineIntoServerTagTimelineAsync("tags-6", default));
            // Merging the server-tag timeline into itself is refused.
            await Assert.ThrowsAsync<OperationValidationException>(() => service.MergeTimelineIntoServerTagTimelineAsync("server-tags-5", default));
        }
        using (ActAs(server, Operation.ViewUsers))
            await Assert.ThrowsAsync<OperationNotAuthorizedException>(() => service.MergeTimelineIntoServerTagTimelineAsync("tags-6", default));
        // Every refused merge must leave the source timeline in place.
        Assert.NotNull(await timelines.GetTimelineAsync("tags-6", default));
    }

    private static async Task<int?> PrimaryTeamAfterAsync(IUserDatabase users, int userId, int? expected)
    {
        // Team saves reach users asynchronously, so this polls up to 50 times at 100 ms each,
        // about 5 s in all.
        for (var i = 0; i < 50 && (await users.GetAsync(userId, default)).PrimaryTeamId != expected; i++)
            await Task.Delay(100);
        return (await users.GetAsync(userId, default)).PrimaryTeamId;
    }

    [Fact]
    public async Task Primary_teams_follow_team_saves_until_stopped()
    {
        using var server = new TestServer();
        var users = server.Get<IUserDatabase>();
        var teams = server.Get<TeamDatabase>();
        var user = await server.AddUserAsync("member");

        // A membership with an environment value does not make this team the user's primary team.
        await teams.SaveAsync(new Team(0, "Environment", [new TeamMember(user.Id, "env-1")]));
        var team = await teams.SaveAsync(new Team(0, "Team", [new TeamMember(user.Id)]));
        Assert.Equal(team.Id, await PrimaryTeamAfterAsync(users, user.Id, team.Id));

        await teams.SaveAsync(team.RemoveMember(user.Id));
        Assert.Null(await PrimaryTeamAfterAsync(users, user.Id, null));

        await server.Services.GetServices<Oblatix.ManicTime.Shared.StartupServices.IStartupService>()
            .OfType<PrimaryTeamsStartupService>().Single().StopAsync(default);
        await teams.SaveAsync(team);
        // Gives a late update 1.5 s to appear. After StopAsync, none may arrive.
        await Task.Delay(1500);
        Assert.Null((await users.GetAsync(user.Id, default)).PrimaryTeamId);
    }

    [Fact]
    public void Primary_team_rules_and_grouping()
    {
        var global = new Team(1, "Global", [new TeamMember(10), new TeamMember(11, "env")]);
        var other = new Team(2, "Other", [new TeamMember(12)]);
        Assert.True(global.CanBePrimaryTeamForUser(10));
        // Neither a member with an environment value nor a non-member can have the team as
        // primary.
        Assert.False(global.CanBePrimaryTeamForUser(11));
        Assert.False(global.CanBePrimaryTeamForUser(12));

        var users = new[] { new ServerUser { Id = 10, PrimaryTeamId = 1 }, new ServerUser { Id = 11 }, new ServerUser { Id = 12, PrimaryTeamId = 2 }, new ServerUser { Id = 13, PrimaryTeamId = 3 } };
        // User 11 has no primary team and user 13 points at team 3, which is not in the map, so
        // both are left out.
        var groups = users.GroupByPrimaryTeam(a => a, new Dictionary<int, Team> { [1] = global, [2] = other }).ToArray();
        Assert.Equal(new[] { (global, new[] { 10 }), (other, new[] { 12 }) }.Select(a => (a.Item1, string.Join(",", a.Item2))),
            groups.Select(a => (a.Key, string.Join(",", a.Select(u => u.Id)))));
        // Items whose team resolves to null are dropped, which leaves a single group.
        Assert.Single(new[] { 1, 2 }.GroupByPrimaryTeam(a => a == 1 ? global : null));
    }
}
