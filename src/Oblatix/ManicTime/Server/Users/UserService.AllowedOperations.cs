/*
 * Works out which operations each user allows for the current user, and whether the user count
 * fits the server's limits. GetAllowedOperationsAsync maps each user id to an operation set:
 * deleted users get the text operations, and others get what HasOperationsPermission returns for
 * the current user. On Windows, users of type "Windows" who share a username are first checked for
 * shared UserKeys. CheckAllowedOperationsAsync applies the same per-user rule to a single
 * operation.
 */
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
        public IUserSource CreateUserSource(string username, string displayName = default, string password = default, string token = default, string cookieSecret = default, string lockSecret = default, string passwordResetSecret = default)
		{
			return new ManicTimeUser(username, displayName, password, token, cookieSecret, lockSecret, passwordResetSecret);
		}

		public async Task<bool> IsUserCountBelowLicenseLimitAsync(CancellationToken cancellationToken = default)
		{
			var users = await _userDatabase.GetUsersAsync(cancellationToken);
			var nonDeletedUsers = users.Where(user => !user.Deleted);
			// Deleted users are not counted. The cap applies only when MtServerStdLimits is set.
			// Because the comparison is <=, a count equal to the maximum still passes.
			if (_globalAppSettings.MtServerStdLimits)
			{
				return nonDeletedUsers.Count() <= Constants.AllowedUsernames.MtServerStdMaxSystemUserCount;
			}
			else
			{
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
				// Groups include deleted Windows users. For example, two "Windows" entries named
				// "x" with ids 3 and 7 yield [3, 7], while a unique name yields nothing.
				var duplicateWindowsUserIds = windowsUsers.GroupBy(a => a.Username).ToDictionary(a => a.Key, a => a.ToArray()).Where(a => a.Value.Length > 1).SelectMany(a => a.Value).Select(a => a.UserId).ToList();

				foreach (var userId in duplicateWindowsUserIds)
				{
					// Nothing is pruned unless currentUserId is among the given users.
					if (users.FirstOrDefault(a => a.UserId == userId) is { } windowsUser && users.FirstOrDefault(a => a.UserId == currentUserId) is { } activeUser)
					{
						// This matches users of every type, not only Windows ones.
						var sameUsernameUsers = users.Where(a => a.Username == windowsUser.Username);
						foreach (var user in sameUsernameUsers)
						{
							// Any other user sharing the UserKey of a user still in the non-deleted
							// set is removed from it, so the first of them stays. A removed user
							// gets no entry in the result at all.
							if (nonDeletedUsers.Contains(user) && users.Where(a => a.UserKey == user.UserKey && a.UserId != user.UserId) is { } commonKeyUsers && commonKeyUsers.Any())
							{
								nonDeletedUsers = nonDeletedUsers.Except(commonKeyUsers);
							}
						}
					}
				}
			}

			// ToDictionary throws if the input holds two entries with the same UserId.
			var dictionary = deletedUsers.Select(a => (User: a, Active: false))
				.Union(nonDeletedUsers.Select(a => (User: a, Active: true)))
				.ToDictionary(a => a.User.UserId, a => a.Active ? a.User.HasOperationsPermission(currentUserId) : ServerUser.HasTextOperationsPermission());

			return await Task.FromResult(dictionary);
		}

        public async Task<bool> CheckAllowedOperationsAsync(ServerUser user, int currentUserId, ServerUserOperation serverUserOperation,CancellationToken cancellationToken = default)
        {
            // A deleted user allows only the text operations. Otherwise the operation must be in the
            // set computed for the current user.
            if ((user.Deleted ? ServerUser.HasTextOperationsPermission() : user.HasOperationsPermission(currentUserId)).Contains(serverUserOperation))
            {
				return true;
            }
            return false;
        }
    }
    #pragma warning restore CA1416
}
