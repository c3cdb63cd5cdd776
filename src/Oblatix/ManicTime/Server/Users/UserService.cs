using Oblatix.ManicTime.Server.GlobalExceptionFilter;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Server.Notifications;
using Oblatix.ManicTime.Server.Plugins.TagCombinationsStore;
using Oblatix.ManicTime.Server.Screenshots;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.AsyncHelpers;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.ProductivityAndCategories.Settings;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Timeline = Oblatix.ManicTime.Shared.Timelines.Timeline;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService(
    IUserDatabase userDatabase,
    ServerRoleDatabase serverRoleDatabase,
    TeamDatabase teamDatabase,
    LeaveService leaveService,
    LeaveTypeDatabase leaveTypeDatabase,
    IWindowsUserFinder windowsUserFinder,
    ITimelineService timelineService,
    PasswordHasher passwordHasher,
    ScreenshotsDiagnosticsService screenshotsDiagnosticsService,
    GlobalAppSettings globalAppSettings,
    ILogger<UserService> logger,
    TokenGenerator tokenGenerator,
    IUserContextScopeFactory userContextScopeFactory,
    IMultitenancySettings multitenancySettings,
    NotificationService notificationService,
    IServiceProvider serviceProvider,
    TagCombinationListDatabase tagCombinationListDatabase,
    AnnualLeaveDatabase annualLeaveDatabase,
    AssignmentUpdaterFactory assignmentUpdaterFactory,
    TimeProvider timeProvider) : IUserService
{
    private readonly IUserDatabase _userDatabase = userDatabase;
    private readonly ServerRoleDatabase _serverRoleDatabase = serverRoleDatabase;
    private readonly TeamDatabase _teamDatabase = teamDatabase;
    private readonly LeaveService _leaveService = leaveService;
    private readonly LeaveTypeDatabase _leaveTypeDatabase = leaveTypeDatabase;
    private readonly IWindowsUserFinder _windowsUserFinder = windowsUserFinder;
    private readonly ITimelineService _timelineService = timelineService;
    private readonly PasswordHasher _passwordHasher = passwordHasher;
    private readonly ScreenshotsDiagnosticsService _screenshotsDiagnosticsService = screenshotsDiagnosticsService;
    private readonly GlobalAppSettings _globalAppSettings = globalAppSettings;
    private readonly ILogger<UserService> _logger = logger;
    private readonly TokenGenerator _tokenGenerator = tokenGenerator;
    private readonly IUserContextScopeFactory _userContextScopeFactory = userContextScopeFactory;
    private readonly IMultitenancySettings _multitenancySettings = multitenancySettings;
    private readonly NotificationService _notificationService = notificationService;
    private readonly TagCombinationListDatabase _tagCombinationListDatabase = tagCombinationListDatabase;
    private readonly AnnualLeaveDatabase _annualLeaveDatabase = annualLeaveDatabase;
    private readonly AssignmentUpdaterFactory _assignmentUpdaterFactory = assignmentUpdaterFactory;
    private readonly TimeProvider _timeProvider = timeProvider;
    /// <summary>
    /// The license service is resolved from the provider at construction, so it must be registered
    /// when this service is created.
    /// </summary>
    private readonly LicenseService _licenseReader = serviceProvider.GetRequiredService<LicenseService>();

    public bool CanEditUsers => true;

    /// <summary>
    /// Creation is serialized per ExternalId, so concurrent logins for the same external user wait
    /// on each other while logins for different users proceed in parallel.
    /// </summary>
    private readonly AsyncLockWithKey _getOrCreateUserLock = new(true);


    /// <summary>
    /// Deleting a missing user only logs a warning and returns, so calling this twice is harmless.
    /// The steps run in sequence: references, then memberships, then the primary team, then
    /// destroying the account, then notifications, then the license. There is no rollback, so a
    /// failure part-way leaves the earlier steps applied.
    /// </summary>
    public async Task DeleteAsync(int userId, CancellationToken cancellationToken)
    {
        var user = await _userDatabase.GetAsync(userId, cancellationToken);

        if (user == null)
        {
            _logger.LogWarning(
                "User with ID {UserId} was supposed to be deleted, but was not found. It was deleted already",
                userId);
            return;
        }

        _logger.LogInformation("Started deleting user {UserId}", user.Id);

        // Nullify user from as many places as possible but don't delete any data.
        await RemoveUserReferencesAsync(user, cancellationToken);

        // Remove user team memberships
        await _teamDatabase.SetUserTeamsAsync(user.Id, [], cancellationToken);

        // Break primary team link
        await _userDatabase.SetPrimaryTeamIdAsync(user.Id, null, cancellationToken);

        // Destroy the user so login is not possible anymore
        await _userDatabase.DestroyAsync(user.Id, cancellationToken);

        // Delete notification preferences, saved searches, alerts
        var userEntity = user.CreateUserEntity();
        // The recipient entity is built from the user loaded before destruction, so it still holds
        // that user's data.
        await _notificationService.DeleteSubscriptionsForRecipientAsync(userEntity, cancellationToken);
        await _notificationService.DeleteSavedSearchesForRecipientAsync(userEntity, cancellationToken);
        await _notificationService.DeleteAlertsForRecipientAsync(userEntity, cancellationToken);

        // Detach any license
        await _licenseReader.DetachLicenseAsync(user.Id);

        _logger.LogInformation("Finished deleting user {UserId}", user.Id);
    }

    public async Task RemoveAllDeletedUserReferencesAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation("Removing all deleted user references");

        // Find all deleted users
        var deletedUsers = await _userDatabase.GetAllAsync(
            new()
            {
                IsDestroyed = true
            },
            cancellationToken
        );

        // Find all still-referenced deleted users
        var referencedDeletedUsers = new List<ServerUser>();

        // This issues one count query per destroyed user, so the cost grows linearly with the
        // number of deleted accounts.
        foreach (var deletedUser in deletedUsers)
        {
            var totalUserCount = await _userDatabase.GetTotalCountAsync(new()
            {
                IncludeDestroyed = true,
                Ids = [deletedUser.Id],
                IsTeamMember = true
            }, cancellationToken);

            if (totalUserCount > 0)
            {
                referencedDeletedUsers.Add(deletedUser);
            }
        }

        // Only destroyed users whose count was above zero are processed here.
        foreach (var deletedUser in referencedDeletedUsers)
        {
            // Find all users per team
            foreach (var team in await _teamDatabase.GetAllWithMemberCountAsync(new()
                     {
                         MembershipUserId = deletedUser.Id,
                         IncludeDestroyed = true,
                     }, cancellationToken))
            {
                var users = await _userDatabase.GetAllAsync(new()
                {
                    TeamId = team.Id
                }, cancellationToken);

                // Remove deleted user from team
                var updatedUserIds = users
                    .Where(u => u.Id != deletedUser.Id)
                    .Select(u => u.Id);
                // The team's membership is rewritten to the current user list minus the deleted
                // user, so membership is replaced, not removed incrementally.
                await _teamDatabase.SetTeamUsersAsync(team.Id, updatedUserIds, cancellationToken);
            }

            // Break primary team link
            if (deletedUser.PrimaryTeamId != null)
            {
                // The write is skipped when no primary team is set, which avoids a needless
                // database call.
                await _userDatabase.SetPrimaryTeamIdAsync(deletedUser.Id, null, cancellationToken);
            }
        }

        _logger.LogInformation("Finished removing all deleted user references");
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public async Task UpdateUserDetailsFromActiveDirectoryAsync(IEnumerable<ServerUser> users,
        CancellationToken cancellationToken)
    {
        foreach (var user in users)
        {
            // One directory query is made per user. A user missing from the directory, or one
            // without a distinguished name, keeps its stored value.
            var foundUser = await _windowsUserFinder.FindUserAsync(user.Username, cancellationToken);

            if (foundUser == null ||
                foundUser.DistinguishedName == null)
            {
                // User was not found in current domain.
                continue;
            }

            // Each user is written on its own, so a cancellation or failure leaves earlier users
            // already updated.
            await _userDatabase.SetDistinguishedNamesAsync(
                new Dictionary<int, string?> { { user.Id, foundUser.DistinguishedName } }, cancellationToken);
        }
    }

    /// <summary>
    /// This method should only be used in V3 (V1 and V2) syncs because later they do not rename usernames before each sync.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public async Task RenameDuplicateUsernamesAsync(CancellationToken cancellationToken)
    {
        // Find all users that have the same username across different tenants, duplicated users will have suffix attribute not null
        var duplicatedUsers =
            await _userDatabase.GetAllAsync(
                new UserSearchParameters { IncludeDestroyed = true, BypassTenantIsolation = true },
                cancellationToken);

        foreach (var user in duplicatedUsers.Where(x => x.Suffix != null))
        {
            // Find if the duplicated user exists also on AD
            var foundUser = await _windowsUserFinder.FindUserAsync(user.Username, cancellationToken);

            // If the duplicated user exists on AD, remove the generated suffix from the username - the previous username that was retrieved from AD
            if (foundUser != null)
            {
                // Username was already updated if it was saved into AD or its uploading in uniqueUploads mode,
                // thats why we don't update username if it was already updated by the sync or previous name was the same
                var nameAlreadyUpdated = user.Username != foundUser.Username ||
                                         user.Name == foundUser.Name;

                // The username is left as it is when the directory already reports a different
                // username or the same display name.
                if (nameAlreadyUpdated)
                {
                    continue;
                }

                // The user exists in the directory, so the directory's username replaces the
                // suffixed one.
                await _userDatabase.SetSuffixToUsernameAsync(user.Id, foundUser.Username, cancellationToken);
                continue;
            }

            // If the duplicated user didnt exists on AD

            // Get active original username (without generated suffix or if the user is deleted, the original name)
            var originalName = user.IsDestroyed
                ? user.Username
                : user.Username.Replace(user.Suffix!, "");

            // These are other rows with the same username, ignoring case, but with a different
            // suffix. They decide below whether this rename should be skipped.
            var editedUsers = duplicatedUsers.Where(x =>
                x.Username.Equals(user.Username, StringComparison.InvariantCultureIgnoreCase) &&
                x.Suffix != user.Suffix &&
                x.Id != user.Id);

            // Prevent issue with shorter suffix, e.g.: username_#4 would match name_#42 and vice versa
            if (editedUsers.Any(x =>
                    x.Suffix != null && user.Suffix != null &&
                    x.Suffix.StartsWith($"{user.Suffix}", StringComparison.InvariantCultureIgnoreCase)))
                continue;

            // Reached only when the user is missing from the directory and no other same-named row
            // has a suffix starting with this one.
            await _userDatabase.SetSuffixToUsernameAsync(user.Id, originalName, cancellationToken);
        }

        // Get all users that have suffix - are duplicated (can be already deleted), those users can exist or not exists on AD
        var duplicatedUsersWithSuffix = duplicatedUsers.Where(x => !string.IsNullOrWhiteSpace(x.Suffix));

        // Check if users with suffix exists on AD, if they do, remove the suffix - scenario when original user (without suffix) was removed from AD
        var usernamesToFind = duplicatedUsersWithSuffix.Select(user =>
                user.IsDestroyed
                    ? user.Username
                    : user.Username.Replace(user.Suffix!, ""))
            .Distinct();

        // Names are grouped case-insensitively, so "Anna" and "anna" resolve to the same directory
        // entry. Only the first match is used.
        var foundUsers =
            (await _windowsUserFinder.FindUsersAsync(
                usernamesToFind,
                cancellationToken)).ToLookup(x => x.Username,
                StringComparer.InvariantCultureIgnoreCase);

        foreach (var user in duplicatedUsersWithSuffix)
        {
            var originalName = user.IsDestroyed
                ? user.Username
                : user.Username.Replace(user.Suffix!, "");

            var foundUser = foundUsers[originalName].FirstOrDefault();

            // Users whose original name is not in the directory keep their suffixed username.
            if (foundUser is null)
            {
                continue;
            }

            await _userDatabase.SetSuffixToUsernameAsync(user.Id, originalName, cancellationToken);
        }
    }

    /// <summary>
    ///     Gets users by their <see cref="IUserSource.ExternalId" />.
    /// </summary>
    /// <remarks>
    ///     Use this method only for updating user data. If you want to get a user because you are going to log this user
    ///     in, use
    ///     <see
    ///         cref="GetOrCreateUserAsync" />
    ///     instead, which creates the user immediatelly, if he/she does not exist in the database.
    /// </remarks>
    public async Task<ServerUser[]> GetOrCreateUsersAsync(
        IEnumerable<IUserSource> userSources,
        CancellationToken cancellationToken)
    {
        // The ExternalIds are materialized once because the same list is used for both database
        // queries and the non-existing check.
        var externalIds = userSources.Select(u => u.ExternalId).ToList();

        // Find existing users
        var existingUsers = await _userDatabase.GetAllAsync(new()
        {
            ExternalIds = externalIds
        }, cancellationToken);

        // Find non-existing users
        var foundIds = existingUsers.Select(u => u.ExternalId);
        var nonExisting = ListNonExistingExternalIds(
            requested: externalIds,
            found: foundIds
        );

        // Create non-existing users

        // We have to create a scope with default tenant because we are setting users to this tenant
        using var _ = _userContextScopeFactory.CreateScope(_multitenancySettings.DefaultTenantId);

        // Only sources whose ExternalId was absent from the first query are created, one by one,
        // inside the default-tenant scope.
        var newUsers = userSources.Where(u => nonExisting.Contains(u.ExternalId)).ToList();
        foreach (var newUser in newUsers)
            await CreateUserAsync(newUser, cancellationToken);

        // Get all users again
        var retrieved = await _userDatabase.GetAllAsync(new()
        {
            ExternalIds = externalIds
        }, cancellationToken);

        // The database is re-read so that newly created users come back with their real IDs.
        // Results follow the database's order, not the order of the input.
        return [.. retrieved];
    }

    private static HashSet<string> ListNonExistingExternalIds(IEnumerable<string> requested, IEnumerable<string> found)
        => requested.Except(found).ToHashSet();

    public async Task<ServerUser> SetPrimaryTeamAsync(int userId, int? primaryTeamId,
        CancellationToken cancellationToken = default)
    {
        // Validate the data

        // If primary team ID is not null, the team must exist
        if (primaryTeamId != null)
        {
            // The existence check runs before the membership check, so a missing team yields
            // TeamNotFoundException rather than UserNotTeamMemberException.
            var primaryTeam = await _teamDatabase.GetAsync(primaryTeamId.Value, false, false, cancellationToken);

            if (primaryTeam == null)
            {
                throw new TeamNotFoundException();
            }
        }

        // If primary team ID is not null, the user must be a member of the primary team
        if (primaryTeamId != null)
        {
            // The user must be a member of the primary team
            var userIds = await _teamDatabase.GetUserIdsAsync(primaryTeamId.Value, cancellationToken);

            // Membership is checked against the team's current user IDs, so the user must be added
            // to the team before it can be made primary.
            if (!userIds.Contains(userId))
            {
                throw new UserNotTeamMemberException();
            }
        }

        // Store the data
        await _userDatabase.SetPrimaryTeamIdAsync(userId, primaryTeamId, cancellationToken);

        var updatedUser = await _userDatabase.GetAsync(new()
        {
            Ids = [userId]
        }, cancellationToken);

        return updatedUser!;
    }
}
