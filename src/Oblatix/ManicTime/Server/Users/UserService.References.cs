/*
 * Removes a user's data and references across the server, then deletes the user record. The first
 * deletions run inside a user context scope for that user; team membership, work-time settings,
 * screenshots, per-user app settings and non-tenant assignments are handled after that scope is
 * disposed. The multitenancy setting chooses between tenant-wide wipes and deleting only this
 * user's assignments. Each step is awaited in turn.
 */
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.ProductivityAndCategories.Settings;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
	public async Task RemoveUserReferencesAsync(
		ServerUser user,
		CancellationToken cancellationToken = default)
    {
        using var _ = Profiler.Task("UserService.RemoveAllUserReferences");

        // The context pairs the user with AuthorizationToken.NotSet and the user's own settings
        // scope.
        using (_userContextScopeFactory.Create(
                   new UserContext(
                       user,
                       AuthorizationToken.NotSet,
                       SettingsScopes.User(user.UserId))))
        {
            await DeleteTimelinesAsync(user.UserId, cancellationToken).ConfigureAwait(false);

            await _serverRoleDatabase
                .RemoveUserFromAllServerRolesAsync(user.UserId, cancellationToken);
            
            await _leaveService.DeleteAllForUserAsync(user.UserId, cancellationToken);
            
            await _notificationService.DeleteAllForUser(user.UserId, cancellationToken);

            // All annual leave entries are loaded and filtered in memory by user id, then deleted
            // one at a time.
            var allowedLeaves = (await _annualLeaveDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false))
                .Where(x => x.UserId == user.UserId).ToArray();
            
            foreach (var allowedLeave in allowedLeaves)
            {
                // CancellationToken.None means cancellation does not stop a delete once the loop
                // reaches it.
                await _annualLeaveDatabase.DeleteAsync(allowedLeave.Id, CancellationToken.None).ConfigureAwait(false);
            }
            
            // With multitenancy on, leave types, tag combination lists and all assignments are
            // removed for the current tenant without any user filter.
            if (_multitenancySettings.Enabled)
            {
                await _leaveTypeDatabase.DeleteAllForTenantAsync(cancellationToken).ConfigureAwait(false);
                await _tagCombinationListDatabase.DeleteAllForTenantAsync(cancellationToken).ConfigureAwait(false);
                
                using var assignmentUpdater = await _assignmentUpdaterFactory
                    .CreateAsync(cancellationToken).ConfigureAwait(false);

                assignmentUpdater.DeleteAll();
                await assignmentUpdater.CommitAsync(cancellationToken).ConfigureAwait(false);
            }
        }

        var teams = await _teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
        foreach (var team in teams)
        {
            // Only teams that list the user are rewritten; other teams are not saved.
            if (!team.Members.Any(x => x.UserId == user.UserId))
            {
                continue;
            }
            await _teamDatabase.SaveAsync(
                team.RemoveMember(user.UserId),
                cancellationToken).ConfigureAwait(false);
        }
        
        await DeleteWorkTimeSettingsAsync(user.UserId, cancellationToken).ConfigureAwait(false);
        await _screenshotsDiagnosticsService.DeleteScreenshotsForUserAsync(
            user.UserId.ToString(), cancellationToken).ConfigureAwait(false);
        
        using (var globalAppSettingsUpdater = await _globalAppSettings
            .GetUpdaterAsync(new[] {new SettingsScope("User", user.UserId.ToString())}, null, cancellationToken)
            .ConfigureAwait(false))
        {
            // Every root key under the user's settings scope is deleted and email report entries
            // are collected, and one commit applies both.
            var rootKeys = globalAppSettingsUpdater.GetAllRootKeys();
            foreach (var rootKey in rootKeys)
            {
                globalAppSettingsUpdater.Delete(rootKey);
            }
            
            globalAppSettingsUpdater.CollectUserEmailReportGarbage(
                user.UserId, _logger, _timeProvider);

            await globalAppSettingsUpdater.CommitAsync(cancellationToken).ConfigureAwait(false);
        }
        
        if (!_multitenancySettings.Enabled)
        {
            using var assignmentUpdater = await _assignmentUpdaterFactory
                .CreateAsync(cancellationToken).ConfigureAwait(false);

            assignmentUpdater.DeleteRange(x => x.UserId == user.UserId);
            
            await assignmentUpdater.CommitAsync(cancellationToken).ConfigureAwait(false);
        }

        // The user record goes last, after every removal above has completed.
        await _userDatabase.DeleteAsync(user.UserId, cancellationToken).ConfigureAwait(false);
    }
}
