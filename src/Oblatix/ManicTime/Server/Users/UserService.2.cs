using Oblatix.ManicTime.Server.Configuration;
using Oblatix.ManicTime.Server.Mailing;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Users;
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

#pragma warning disable CA1416

namespace Oblatix.ManicTime.Server.Users
{
	public partial class UserService : IUserService
	{
		#region User management
		public async Task<ServerUser> ForgetPasswordAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken)
		{
            return await _passwordService.GetPasswordResetExpiredUserByNameAsync(manicTimeUser, cancellationToken);
		}

		public async Task<ServerUser> ResetPasswordAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken)
		{
			// Resets are allowed only when system authentication is on and login tokens are not
			// managed here. Otherwise the call logs and returns null.
			if (_appSettings.ManageLoginTokens || !_appSettings.UseSystemAuthentication)
			{
				_logger.Warning($"Invalid use of {nameof(ResetPasswordAsync)}.");
				return null;
			}

			return await _passwordService.ResetPasswordByNameAsync(manicTimeUser, cancellationToken);
		}

		public async Task<ServerUser> ResetPasswordHardAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken)
		{
			// The hard reset uses the same guard as ResetPasswordAsync and returns null when the
			// guard fails.
			if (_appSettings.ManageLoginTokens || !_appSettings.UseSystemAuthentication)
			{
				_logger.Warning($"Invalid use of {nameof(ResetPasswordHardAsync)}.");
				return null;
			}

			return await _passwordService.ResetPasswordByNameHardAsync(manicTimeUser, cancellationToken);
		}

		public async Task ChangeUserEmailAsync(int userId, string email, CancellationToken cancellationToken)
		{
			await _userDatabase.ChangeUserEmailAsync(userId, email, cancellationToken);
		}

		public async Task RemoveAllExpiredPasswordResetsAsync(CancellationToken cancellationToken)
		{
            await _passwordService.RemoveAllExpiredPasswordResetsAsync(cancellationToken);
        }

		public async Task SetMailErrorAsync(int userId, string mailError, CancellationToken cancellationToken)
		{
			await _userDatabase.SetMailErrorAsync(userId, mailError, cancellationToken);
		}

		[SupportedOSPlatform("windows")]
		private async Task UpdateUserDetailsFromActiveDirectoryAsync(ServerUser user, CancellationToken cancellationToken)
		{
			// Directory refresh runs only when a lookup path exists and the store could prepare
			// it. Otherwise the user's stored name and email stay unchanged.
			if (_impersonationStore.Lookup != null && _impersonationStore.AssignDirectoryEntryForUserAuth(OperatingSystem.IsLinux()))
			{
				DirectoryEntry directoryEntry = null;

				try
				{
					directoryEntry = new(_impersonationStore.Lookup);
					if (directoryEntry != null)
					{
						_logger.Debug($"Found {directoryEntry.Path}");
						// Reading NativeObject forces the entry to bind. A missing or unreachable
						// entry throws here and is logged by the catch rather than passed to the
						// caller.
						object nativeObject = directoryEntry.NativeObject;

						var existingDisplayName = user.DisplayName;
						var existingEmail = user.Email;

						// A missing attribute yields null. A directory without displayName or mail
						// therefore clears the stored value instead of keeping it.
						var displayName = directoryEntry.Properties["displayName"].Value as string ?? default;
						var email = directoryEntry.Properties["mail"].Value as string ?? default;
						// The user is saved only when a value differs, so matching data causes no
						// write.
						if (displayName != existingDisplayName || email != existingEmail)
						{
							_logger.Debug($"Updating display name and/or email for {user.Username}");
							user = user with
							{
								DisplayName = displayName,
								Email = email
							};

							await CreateOrUpdateServerUserAsync(user, true, cancellationToken);
						}
					}
				}
				catch (Exception ex)
				{
					_logger.Error(ex, $"Server manager could not create {nameof(DirectoryEntry)}");
					_logger.Error(ex);
				}
				finally
				{
					directoryEntry?.Dispose();
				}
			}
		}

		private async Task RemoveAllUserReferencesAsync(ServerUser user, CancellationToken cancellationToken)
		{
            // Both deletions run concurrently. Each logs its own failure result instead of
            // throwing, so one failing does not stop the other.
            List<Task> tasks =
            [
				DeleteUserTimelinesAsync(user.UserId, cancellationToken),
                DeleteCustomWorkTimeSettingsAsync(user.UserId, cancellationToken)
            ];

            await Task.WhenAll(tasks);
		}

		private async Task DeleteCustomWorkTimeSettingsAsync(int userId, CancellationToken cancellationToken)
		{
			_logger.Information($"Removing custom work time settings for user {userId}.");
			var customWorktimeSettingsResult = await _databaseRoutineService.ExecuteAsync(nameof(DeleteCustomWorkTimeSettingsAsync), s => s.DeleteCustomWorktimeSettingsAsync(userId, cancellationToken));
			if (!customWorktimeSettingsResult.IsSuccess)
			{
				_logger.Log(customWorktimeSettingsResult.Level, $"Failed removing custom work time settings: {customWorktimeSettingsResult.LogMessage}");
			}
		}

		private async Task DeleteUserTimelinesAsync(int userId, CancellationToken cancellationToken)
		{
			_logger.Information($"Removing timelines for user {userId}.");
			var timelineResult = await _databaseRoutineService.ExecuteAsync(nameof(DeleteUserTimelinesAsync), s => s.DeleteUserTimelinesAsync(userId, cancellationToken));
			if (!timelineResult.IsSuccess)
			{
				_logger.Log(timelineResult.Level, $"Failed removing timelines: {timelineResult.LogMessage}");
			}
        }
        #endregion

        public IUserSource CreateUserSource(string username, string displayName = default, string password = default, string token = default, string cookieSecret = default, string lockSecret = default, string passwordResetSecret = default)
		{
			return new ManicTimeUser(username, displayName, password, token, cookieSecret, lockSecret, passwordResetSecret);
		}

		public async Task<ServerUser> DeactivateAsync(ServerUser serverUser, CancellationToken cancellationToken)
		{
			var user = serverUser;
            // Timelines and work-time settings are removed only on Windows. On other platforms
            // only the deleted flag is set.
            if (OperatingSystem.IsWindows())
            {
				await RemoveAllUserReferencesAsync(user, cancellationToken);
            }

			// The deleted flag is set after the cleanup even if a cleanup step reported failure,
			// since those failures are only logged.
			return await _userDatabase.SetUserDeletedAsync(user.UserId, cancellationToken);
		}

		public async Task<bool> IsUserCountBelowLicenseLimitAsync(CancellationToken cancellationToken = default)
		{
			var users = await _userDatabase.GetUsersAsync(cancellationToken);
			var nonDeletedUsers = users.Where(user => !user.Deleted);
			if (_appSettings.MtServerStdLimits)
			{
				// The comparison is inclusive, so a count equal to the limit still reports true.
				// Only non-deleted users count toward it.
				return nonDeletedUsers.Count() <= Constants.AllowedUsernames.MtServerStdMaxSystemUserCount;
			}
			else
			{
				// Without the standard limits there is no cap, so any count passes.
				return true;
			}
		}

		public async Task<Dictionary<int, IReadOnlySet<ServerUserOperation>>> GetAllowedOperationsAsync(IEnumerable<ServerUser> users, int currentUserId, CancellationToken cancellationToken = default)
		{
			var deletedUsers = users.Where(a => a.Deleted);
			var nonDeletedUsers = users.Where(a => !a.Deleted);
			if (OperatingSystem.IsWindows())
			{
				var windowsUsers = users.Where(a => a.UserType == "Windows");
				// This collects the ids of every Windows user whose username appears more than
				// once.
				var windowsUserKeys = windowsUsers.GroupBy(a => a.Username).ToDictionary(a => a.Key, a => a.ToArray()).Where(a => a.Value.Length > 1).SelectMany(a => a.Value).Select(a => a.UserId).ToList();

				foreach (var userId in windowsUserKeys)
				{
					// The exclusion below applies only when the current user is in the list.
					// Otherwise duplicates keep their operations.
					if (users.FirstOrDefault(a => a.UserId == userId) is { } windowsUser && users.FirstOrDefault(a => a.UserId == currentUserId) is { } activeUser)
					{
						var sameUsernameUsers = users.Where(a => a.Username == windowsUser.Username);
						foreach (var user in sameUsernameUsers)
						{
							// Any user sharing a UserKey with a different user id is removed from
							// the non-deleted set. A removed user gets no entry in the result at
							// all.
							if (users.Where(a => a.UserKey == user.UserKey && a.UserId != user.UserId) is { } commonKeyUsers && commonKeyUsers.Any())
							{
								nonDeletedUsers = nonDeletedUsers.Except(commonKeyUsers);
							}
						}
					}
				}
			}

			// Deleted users get only the text operations. Non-deleted users get operations
			// computed relative to the current user. ToDictionary throws if the same UserId
			// appears twice in the input.
			var dictionary = deletedUsers.Select(a => (a, false))
				.Union(nonDeletedUsers.Select(a => (a, true)))
				.ToDictionary(a => a.a.UserId, a => a.Item2 ? a.a.HasOperationsPermission(currentUserId) : ServerUser.HasTextOperationsPermission());

			return await Task.FromResult(dictionary);
		}

        public async Task<bool> CheckAllowedOperationsAsync(ServerUser user, int currentUserId, ServerUserOperation serverUserOperation,CancellationToken cancellationToken = default)
        {
            // A deleted user passes for every operation. Otherwise the operation must be in the
            // set computed for the current user.
            if (user.Deleted || user.HasOperationsPermission(currentUserId).Contains(serverUserOperation))
            {
				return true;
            }
            return false;
        }
    }
    #pragma warning restore CA1416
}
