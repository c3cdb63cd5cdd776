using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.GlobalExceptionFilter;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Server.Notifications;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Server.Users.Filtering;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.ProductivityAndCategories.Settings;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;
using Xunit;

namespace Backend.Tests;

/// <summary>
/// Each test starts its own server. A built-in ManicTime account with key "admin" already exists in
/// every one.
/// </summary>
public class UsersTests
{
    /// <summary>
    /// Lower case, so the stored UserKey equals it unchanged.
    /// </summary>
    private const string Email = "ann@example.com";

    /// <summary>
    /// Creates a local account that stays locked until UnlockUserAsync is given the same lock
    /// secret.
    /// </summary>
    private static async Task<ServerUser> CreateAsync(TestServer server, string username = Email, string lockSecret = "lock")
    {
        var service = server.Get<UserService>();
        return await service.CreateUserAsync(service.CreateUserSource(username, "Ann", lockSecret: lockSecret), default);
    }

    /// <summary>
    /// Creates and unlocks the account, leaving password "pw", token "t" and cookie secret "c". It
    /// can only be called once per username on a server.
    /// </summary>
    private static async Task<ServerUser> ActivateAsync(TestServer server, string username = Email)
    {
        var service = server.Get<UserService>();
        await CreateAsync(server, username);
        return await service.UnlockUserAsync(service.CreateUserSource(username, password: "pw", token: "t", cookieSecret: "c", lockSecret: "lock"), default);
    }

    /// <summary>
    /// Makes the user current with exactly these operations until disposed. With no operations, the
    /// user has no rights.
    /// </summary>
    private static IDisposable ActAs(TestServer server, ServerUser user, params Operation[] operations)
        => server.Get<IUserContextScopeFactory>().Create(new UserContext(user, new AuthorizationToken(operations.ToHashSet()), null));

    [Fact]
    public async Task Create_stores_a_local_account_waiting_for_activation()
    {
        using var server = new TestServer();
        var user = await CreateAsync(server);

        Assert.Equal(("ManicTime", Email, "Ann", false), (user.UserType, user.UserKey, user.DisplayName, user.Archived));
        // The lock secret is stored encrypted and decrypts to the plain value.
        Assert.Equal("lock", TripleDesCipher.Decrypt(user.LockSecret));
        // The endpoint returns a JSON string, hence the quotes. A new account reports LockRequired
        // until it is unlocked.
        Assert.Equal("\"LockRequired\"", await server.Client().GetStringAsync($"/ui-api/setup/checkUser?clientUsername={Email}"));
        // A null lock secret and an empty username are both rejected.
        await Assert.ThrowsAsync<ArgumentException>(() => CreateAsync(server, "bob@example.com", lockSecret: null));
        await Assert.ThrowsAsync<ArgumentException>(() => CreateAsync(server, "", "lock"));
    }

    [Fact]
    public async Task Create_archives_past_the_seat_limit()
    {
        // Turns on the standard seat limit.
        using var server = new TestServer(("GlobalAppSettings:mtServerStdLimits", "true"));
        for (var i = 0; i < Constants.AllowedUsernames.MtServerStdMaxSystemUserCount; i++)
            Assert.False((await CreateAsync(server, $"u{i}@example.com")).Archived);
        // After MtServerStdMaxSystemUserCount new accounts the limit is reached. The next account
        // is still stored, but it is archived rather than rejected.
        Assert.False(await server.Get<UserService>().IsUserCountBelowLicenseLimitAsync());
        Assert.True((await CreateAsync(server)).Archived);
    }

    [Fact]
    public async Task Unlock_activates_with_the_right_secret_and_lock_locks_again()
    {
        using var server = new TestServer();
        var service = server.Get<UserService>();
        await CreateAsync(server);
        // A wrong lock secret returns null instead of throwing, and the account stays locked.
        Assert.Null(await service.UnlockUserAsync(service.CreateUserSource(Email, password: "pw", token: "t", cookieSecret: "c", lockSecret: "wrong"), default));

        var user = await service.UnlockUserAsync(service.CreateUserSource(Email, password: "pw", token: "t", cookieSecret: "c", lockSecret: "lock"), default);
        // Unlocking clears the lock secret, hashes the password and stores token and cookie secret
        // encrypted.
        Assert.Null(user.LockSecret);
        Assert.True(server.Get<PasswordHasher>().VerifyPassword(user.Password, "pw"));
        Assert.Equal(("t", "c"), (TripleDesCipher.Decrypt(user.Token), TripleDesCipher.Decrypt(user.CookieSecret)));
        Assert.Equal("\"Valid\"", await server.Client().GetStringAsync($"/ui-api/setup/checkUser?clientUsername={Email}"));
        // The account can sign in, but without a server role the setup page is forbidden.
        Assert.Equal(System.Net.HttpStatusCode.Forbidden, (await server.Client(Email, "pw").GetAsync("/ui-api/setup")).StatusCode);

        // Unlocking again with only a lock secret throws.
        await Assert.ThrowsAsync<ArgumentException>(() => service.UnlockUserAsync(service.CreateUserSource(Email, lockSecret: "lock"), default));
        // Locking stores a new lock secret, so checkUser asks for unlocking again.
        Assert.NotNull((await service.LockUserAsync(service.CreateUserSource(Email, lockSecret: "again"), default)).LockSecret);
        Assert.Equal("\"LockRequired\"", await server.Client().GetStringAsync($"/ui-api/setup/checkUser?clientUsername={Email}"));
    }

    [Fact]
    public async Task Forgotten_passwords_are_reset_soft_or_hard_and_old_resets_expire()
    {
        using var server = new TestServer();
        var service = server.Get<UserService>();
        var hasher = server.Get<PasswordHasher>();
        await ActivateAsync(server);

        Assert.NotNull((await service.ForgetPasswordAsync(new ManicTimeUser(Email, passwordResetSecret: "reset"), default)).PasswordResetSecret);
        // A wrong reset secret returns null and does not change the password.
        Assert.Null(await service.ResetPasswordAsync(new ManicTimeUser(Email, password: "new", token: "t", cookieSecret: "c", passwordResetSecret: "wrong"), default));
        var reset = await service.ResetPasswordAsync(new ManicTimeUser(Email, password: "new", token: "t", cookieSecret: "c", passwordResetSecret: "reset"), default);
        Assert.True(hasher.VerifyPassword(reset.Password, "new"));
        Assert.Null(reset.PasswordResetSecret);

        // A hard reset needs no reset secret.
        var hard = await service.ResetPasswordHardAsync(new ManicTimeUser(Email, password: "hard", token: "t", cookieSecret: "c"), default);
        Assert.True(hasher.VerifyPassword(hard.Password, "hard"));
        // Forgetting a password without a reset secret throws.
        await Assert.ThrowsAsync<ArgumentException>(() => service.ForgetPasswordAsync(new ManicTimeUser(Email), default));

        // A reset dated two days back counts as expired and is removed by the cleanup.
        await service.ForgetPasswordAsync(new ManicTimeUser(Email, passwordResetSecret: "old") { PasswordResetDate = DateTime.Now.AddDays(-2) }, default);
        await service.RemoveAllExpiredPasswordResetsAsync();
        Assert.Null((await server.Get<IUserDatabase>().GetAsync(hard.Id, default)).PasswordResetSecret);
    }

    [Fact]
    public async Task Email_mail_error_and_primary_team_changes()
    {
        using var server = new TestServer();
        var service = server.Get<UserService>();
        var users = server.Get<IUserDatabase>();
        var waiting = await CreateAsync(server, "bob@example.com");
        var active = await ActivateAsync(server);

        // Username keeps the given case, while UserKey is lower-cased. A new token is issued.
        await service.ChangeUserEmailAsync(active.Id, "Ann@Example.ORG", default);
        var changed = await users.GetAsync(active.Id, default);
        Assert.Equal(("Ann@Example.ORG", "ann@example.org"), (changed.Username, changed.UserKey));
        Assert.NotEqual(active.Token, changed.Token);
        // Sign-in is case-insensitive on the username. The check is only that it is not 401,
        // because the account has no role and gets 403.
        Assert.NotEqual(System.Net.HttpStatusCode.Unauthorized, (await server.Client("ANN@example.org", "pw").GetAsync("/ui-api/setup")).StatusCode);
        await Assert.ThrowsAsync<NotFoundException>(() => service.ChangeUserEmailAsync(99, "x@example.com", default));

        // Mail errors can only be set on accounts still waiting for activation. An active account
        // throws InvalidOperationException.
        await service.SetMailErrorAsync(waiting.Id, "bounced", default);
        Assert.Equal("bounced", (await users.GetAsync(waiting.Id, default)).MailError);
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.SetMailErrorAsync(active.Id, "bounced", default));

        // Id 0 is passed for a new team, and the Id of the saved team is used after that.
        var team = await server.Get<TeamDatabase>().SaveAsync(new Team(0, "Team", [new TeamMember(waiting.Id)]));
        Assert.Equal(team.Id, (await service.SetPrimaryTeamAsync(waiting.Id, team.Id)).PrimaryTeamId);
        // Not being a member and an unknown team id raise different exceptions.
        await Assert.ThrowsAsync<UserNotTeamMemberException>(() => service.SetPrimaryTeamAsync(active.Id, team.Id));
        await Assert.ThrowsAsync<TeamNotFoundException>(() => service.SetPrimaryTeamAsync(active.Id, 99));
    }

    [Fact]
    public async Task Users_from_other_sources_are_created_once()
    {
        using var server = new TestServer();
        var service = server.Get<UserService>();
        var source = new WindowsUser("S-1-5-21-1", @"DOMAIN\ann");

        // Five overlapping calls for the same Windows identity. Exactly one creates the user, and
        // all return the same Id.
        var results = await Task.WhenAll(Enumerable.Range(0, 5).Select(_ => Task.Run(() => service.GetOrCreateUserAsync(source))));
        Assert.Single(results, a => a.WasUserCreated);
        Assert.Single(results.Select(a => a.ServerUser.Id).Distinct());
        Assert.Equal(@"DOMAIN\ann", (await service.GetAsync(source)).Username);
        // Local ManicTime accounts are never created here. An unknown one throws
        // UserNotFoundException.
        await Assert.ThrowsAsync<UserNotFoundException>(() => service.GetOrCreateUserAsync(new ManicTimeUser(Email)));

        // The batch form creates missing local accounts. Repeating it returns the existing Id
        // instead of creating a second account.
        var created = await service.GetOrCreateUsersAsync([service.CreateUserSource(Email, lockSecret: "lock"), service.CreateUserSource("bob@example.com", lockSecret: "lock")], default);
        var again = await service.GetOrCreateUsersAsync([service.CreateUserSource(Email, lockSecret: "lock")], default);
        Assert.Equal((2, created[0].Id), (created.Length, again.Single().Id));
    }

    [Fact]
    public async Task Delete_removes_the_references_and_destroys_the_user()
    {
        using var server = new TestServer();
        var service = server.Get<UserService>();
        var user = await ActivateAsync(server);
        var other = await CreateAsync(server, "bob@example.com");
        var settings = server.Get<GlobalAppSettings>();
        // Every store gets a reference to both users, so the checks below show that only the
        // deleted user's references go.
        await server.Get<ServerRoleDatabase>().SaveAsync(new ServerRole("r", "Role", new HashSet<Operation>(), new HashSet<int> { user.Id, other.Id }));
        await server.Get<LeaveService>().SaveAsync(new Leave(user.Id, new DateOnly(2026, 1, 5), "Holiday"));
        await server.Get<AnnualLeaveDatabase>().SaveAsync(new AllowedLeave(1, user.Id, 2026, 20));
        await server.Get<NotificationService>().SaveAsync(new Notification(NotificationKind.Alert, user.Id, "Alert"));
        await server.Get<TeamDatabase>().SaveAsync(new Team(0, "Team", [new TeamMember(user.Id), new TeamMember(other.Id)]));
        await server.Get<ITimelineService>().SaveTimelineAsync(new Timeline("t1", user.Id, "Tags", []), default);
        using (var assignments = await server.Get<AssignmentUpdaterFactory>().CreateAsync(default))
        {
            assignments.Add(new Assignment(user.Id, "Work", null));
            assignments.Add(new Assignment(other.Id, "Work", null));
            await assignments.CommitAsync(default);
        }
        using (var updater = await settings.GetUpdaterForGlobalScopeAsync())
        {
            updater.SetWorkTimeCustomWorkTime([new CustomWorkTime(user.Id, 6), new CustomWorkTime(other.Id, 7)]);
            await updater.CommitAsync();
        }
        using (var updater = await settings.GetUpdaterAsync([SettingsScopes.User(user.Id)], null))
        {
            updater.Set("theme", "dark");
            await updater.CommitAsync();
        }

        // A second delete of the same user does not throw.
        await service.DeleteAsync(user.Id, default);
        await service.DeleteAsync(user.Id, default);

        // The user disappears from normal lookups but stays as a destroyed row marked Deleted.
        Assert.Null(await server.Get<IUserDatabase>().GetAsync(user.Id, default));
        Assert.True((await server.Get<IUserDatabase>().GetAllAsync(new() { IsDestroyed = true }, default)).Single().Deleted);
        Assert.Equal(new[] { other.Id }, (await server.Get<ServerRoleDatabase>().GetAllAsync()).Single(a => a.RoleId == "r").UserIds);
        Assert.Empty(await server.Get<LeaveService>().GetAllAsync());
        Assert.Empty(await server.Get<AnnualLeaveDatabase>().GetAllAsync());
        Assert.Empty(await server.Get<NotificationService>().GetAllAsync());
        Assert.Equal(new[] { other.Id }, (await server.Get<TeamDatabase>().GetAllAsync()).Single().Members.Select(a => a.UserId));
        Assert.Empty(await server.Get<ITimelineService>().GetTimelinesAsync(default));
        Assert.Equal(new[] { other.Id }, server.Get<AssignmentUpdaterFactory>().GetAll().Select(a => a.UserId));
        Assert.Equal(new[] { other.Id }, settings.GetSnapshot().GetWorkTimeCustomWorkTime().Select(a => a.UserId));
        Assert.Null(settings.GetSnapshot([SettingsScopes.User(user.Id)]).Get<string>("theme"));
    }

    [Fact]
    public async Task Deactivation_and_the_cleanup_after_destroyed_users()
    {
        using var server = new TestServer();
        var service = server.Get<UserService>();
        var users = server.Get<IUserDatabase>();
        var user = await ActivateAsync(server);
        // Deactivation marks the user Deleted, and sign-in then fails with 401.
        Assert.True((await service.DeactivateAsync(user)).Deleted);
        Assert.Equal(System.Net.HttpStatusCode.Unauthorized, (await server.Client(Email, "pw").GetAsync("/ui-api/setup")).StatusCode);

        var other = await CreateAsync(server, "bob@example.com");
        var team = await server.Get<TeamDatabase>().SaveAsync(new Team(0, "Team", [new TeamMember(user.Id), new TeamMember(other.Id)]));
        // The primary team is set before destroying the user, so the cleanup must clear both the
        // membership and PrimaryTeamId on the destroyed row.
        await users.SetPrimaryTeamIdAsync(user.Id, team.Id, default);
        await users.DestroyAsync(user.Id, default);

        await service.RemoveAllDeletedUserReferencesAsync(default);
        Assert.Equal(new[] { other.Id }, (await server.Get<TeamDatabase>().GetAllAsync()).Single().Members.Select(a => a.UserId));
        Assert.Null((await users.GetAllAsync(new() { IsDestroyed = true }, default)).Single().PrimaryTeamId);

        // Removing references from a live user also marks that user Deleted.
        await service.RemoveUserReferencesAsync(other);
        Assert.True((await users.GetAsync(other.Id, default)).Deleted);
    }

    [Fact]
    public async Task Rights_over_users()
    {
        using var server = new TestServer();
        var service = server.Get<UserService>();
        var admin = (await server.Get<IUserDatabase>().GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey("ManicTime", "admin"), default)).Single();
        var waiting = await CreateAsync(server);
        var deactivated = (await CreateAsync(server, "bob@example.com")).Deactivate();
        // Compares operation sets regardless of order.
        ServerUserOperation[] Sorted(IEnumerable<ServerUserOperation> operations) => operations.Order().ToArray();

        var allowed = await service.GetAllowedOperationsAsync([admin, waiting, deactivated], admin.Id);
        // On its own account, admin may only edit, change the email and reset the password. Delete
        // is not allowed.
        Assert.Equal(Sorted([ServerUserOperation.Edit, ServerUserOperation.ChangeEmail, ServerUserOperation.ResetPassword]), Sorted(allowed[admin.Id]));
        // A waiting account allows everything except Lock.
        Assert.Equal(Sorted(Enum.GetValues<ServerUserOperation>().Except([ServerUserOperation.Lock])), Sorted(allowed[waiting.Id]));
        // A deactivated account allows only Edit.
        Assert.Equal(new[] { ServerUserOperation.Edit }, allowed[deactivated.Id]);
        Assert.Equal(allowed[waiting.Id], await service.GetAllowedOperationsAsync(waiting, admin.Id));

        Assert.True(await service.CheckAllowedOperationsAsync(waiting, admin.Id, ServerUserOperation.Unlock));
        Assert.False(await service.CheckAllowedOperationsAsync(admin, admin.Id, ServerUserOperation.Delete));
        Assert.False(await service.CheckAllowedOperationsAsync(deactivated, admin.Id, ServerUserOperation.Delete));
        Assert.True(await service.IsAllowedToAsync(admin.Id, waiting, ServerUserOperation.Delete, default));

        // The caller's own operations also limit the result. ViewUsers alone allows nothing on the
        // user, while all operations include Delete.
        using (ActAs(server, admin, Operation.ViewUsers))
            Assert.Empty((await service.GetOperationsAllowedOnUsersForCurrentUserAsync([waiting], admin.Id))[waiting.Id]);
        using (ActAs(server, admin, Enum.GetValues<Operation>()))
            Assert.Contains(ServerUserOperation.Delete, (await service.GetOperationsAllowedOnUsersForCurrentUserAsync([waiting], admin.Id))[waiting.Id]);

        // With Windows authentication, local accounts cannot be unlocked.
        using var windows = new TestServer(("GlobalAppSettings:authenticationType", "Windows"));
        Assert.False(await windows.Get<UserService>().IsAllowedToAsync(admin.Id, await CreateAsync(windows), ServerUserOperation.Unlock, default));
    }

    [Fact]
    public async Task Seat_limit_and_anyone_signed_in_follow_the_licence()
    {
        using var server = new TestServer();
        var service = server.Get<UserService>();
        Assert.True(await service.IsUserCountBelowLicenseLimitAsync());
        Assert.False(await service.IsAnyoneLoggedInAsync());
        // An empty licence key turns IsAnyoneLoggedInAsync true, even though nobody has signed in.
        await server.Get<LicenseSettingsUpdater>().UpdateLicenseAsync(LicenseKey.Empty);
        Assert.True(await service.IsAnyoneLoggedInAsync());
    }

    [Fact]
    public async Task Duplicate_windows_usernames_are_renamed()
    {
        using var server = new TestServer();
        var users = server.Get<IUserDatabase>();
        // Three names differ only in case, so the duplicate check ignores case.
        foreach (var (key, name) in new[] { ("S-1", "ann"), ("S-2", "ANN"), ("S-3", "ann"), ("S-4", "bob") })
            await users.SaveAsync(ServerUser.CreateNew("Windows", key, name, name), default);

        await server.Get<UserService>().RenameDuplicateUsernames(default);
        // The first "ann" keeps its name and later ones get _old, then _old1. "ann_old" is not
        // used because it matches "ANN_old" when case is ignored. Admin and bob are untouched.
        Assert.Equal(new[] { "admin", "ann", "ANN_old", "ann_old1", "bob" }, (await users.GetUsersAsync(default)).Select(a => a.Username));
    }

    [Fact]
    public async Task Suffixed_windows_usernames_are_left_alone_outside_Windows()
    {
        // Runs only off Windows.
        if (OperatingSystem.IsWindows())
            return;
        using var server = new TestServer();
        var users = server.Get<IUserDatabase>();
        var user = await users.SaveAsync(ServerUser.CreateNew("Windows", "S-1", @"CORP\ursula_#4", "Ursula") with { Suffix = "_#4" }, default);

        // Off Windows the rename throws PlatformNotSupportedException and leaves the stored
        // username as it was.
        await Assert.ThrowsAsync<PlatformNotSupportedException>(() => server.Get<UserService>().RenameDuplicateUsernamesAsync(default));
        Assert.Equal(@"CORP\ursula_#4", (await users.GetAsync(user.Id, default)).Username);
    }

    [Fact]
    public async Task Visible_users_follow_multitenancy_rights_and_teams()
    {
        using var server = new TestServer();
        var checker = server.Get<VisibleUsersChecker>();
        var ann = await CreateAsync(server);
        var bob = await CreateAsync(server, "bob@example.com");
        var cid = await CreateAsync(server, "cid@example.com");
        // ann holds ViewUsers only within the team, and bob is a plain member. cid is in no team.
        await server.Get<TeamDatabase>().SaveAsync(new Team(0, "Team", [new TeamMember(ann.Id, null, new HashSet<Operation> { Operation.ViewUsers }), new TeamMember(bob.Id)]));

        // ann sees herself and her teammate, but not cid.
        using (ActAs(server, ann))
            Assert.Equal(new[] { ann.Id, bob.Id }, (await checker.GetAllUsersVisibleToCurrentUserAsync()).Select(a => a.Id));
        // Without rights, bob sees only himself among the requested ids.
        using (ActAs(server, bob))
            Assert.Equal(new[] { bob.Id }, (await checker.GetUsersVisibleToCurrentUserAsync([ann.Id, bob.Id])).Select(a => a.Id));
        // Server-wide ViewUsers shows every requested user, including cid outside the team.
        using (ActAs(server, bob, Operation.ViewUsers))
            Assert.Equal(new[] { ann.Id, cid.Id }, (await checker.GetUsersVisibleToCurrentUserAsync([ann.Id, cid.Id])).Select(a => a.Id));

        using var tenants = new TestServer(("GlobalAppSettings:multitenancy:enabled", "true"));
        var dan = await CreateAsync(tenants);
        // With multitenancy on, ViewUsers still shows only dan. The admin account is not returned.
        using (ActAs(tenants, dan, Operation.ViewUsers))
            Assert.Equal(new[] { dan.Id }, (await tenants.Get<VisibleUsersChecker>().GetAllUsersVisibleToCurrentUserAsync()).Select(a => a.Id));
    }
}
