/*
 * Looks up a server user by the source's user type and key, and creates one when none exists.
 * Creation and the username sync run under a lock keyed by the formatted type and key, so the
 * lookup and save stay together. A new user is archived when the license count check does not
 * report room. A separate method builds each user's allowed operations for the current user,
 * treating them as admin only when their token authorizes every Operation value.
 */
using Microsoft.Extensions.DependencyInjection;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Users.Model;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.Users
{
    public partial class UserService : IUserService
    {
        public async Task<ServerUser> GetAsync(
            IUserSource userSource,
            CancellationToken cancellationToken = default)
        {
            using var profiler = Profiler.Task(
                $"{nameof(UserService)}.{nameof(GetAsync)}");
            var users = await _userDatabase
                .GetAsync(
                    UserDatabaseQuery.All.WithUserTypeAndKey(
                        userSource.UserType,
                        userSource.UserKey),
                    cancellationToken)
                .ConfigureAwait(false);

            // SingleOrDefault yields null when no user matches and throws if the query returns
            // more than one.
            return users.SingleOrDefault();
        }

        public async Task<GetOrCreateUserResult> GetOrCreateUserAsync(
            IUserSource userSource,
            CancellationToken cancellationToken = default)
        {
            using var profiler = Profiler.Task($"{nameof(UserService)}.{nameof(GetOrCreateUserAsync)}");

            // The lock is held across the lookup and the save, so two concurrent calls for the
            // same type and key cannot both find no user and both create one.
            var @lock = await _getOrCreateUserLock
                .LockAsync(UserTypeAndKey.Format(userSource.UserType, userSource.UserKey), cancellationToken)
                .ConfigureAwait(false);
            using (@lock)
            {
                var users = await _userDatabase
                    .GetAsync(
                        UserDatabaseQuery.All.WithUserTypeAndKey(
                            userSource.UserType,
                            userSource.UserKey),
                        cancellationToken)
                    .ConfigureAwait(false);

                var user = users.SingleOrDefault();
                if (user == null)
                {
                    // This is an exact type comparison, so a subclass of ManicTimeUser does not
                    // throw here and gets created instead.
                    if (userSource.GetType() == typeof(ManicTimeUser))
                        throw new UserNotFoundException();

                    using (Profiler.Task("CreateUser"))
                    {
                        // Details may come back null, in which case the name becomes "" and the
                        // email stays null.
                        var details = await userSource
                            .GetUserDetailsAsync(TimeSpan.FromSeconds(10), cancellationToken)
                            .ConfigureAwait(false);
                        user = ServerUser.CreateNew(
                            userType: userSource.UserType,
                            userKey: userSource.UserKey,
                            username: userSource.Username ?? "",
                            name: details?.Name ?? "",
                            email: details?.Email);
                        // A user over the limit is still saved, only archived, and the result
                        // still reports wasUserCreated as true.
                        var isUserCountBelowLimit = await IsUserCountBelowLicenseLimitAsync(cancellationToken);
                        if (!isUserCountBelowLimit)
                            user = user.Archive();
                        user = await _userDatabase.SaveAsync(user, cancellationToken).ConfigureAwait(false);
                        return new GetOrCreateUserResult(user, wasUserCreated: true);
                    }
                }

                // A null source username counts as "", so it matches a stored "" and causes no
                // save. Only the username is updated; name and key are written back unchanged.
                if (user.Username != (userSource.Username ?? ""))
                {
                    user = await _userDatabase.SaveAsync(
                        user.Update(
                            username: userSource.Username ?? "",
                            name: user.Name,
                            userKey: user.UserKey),
                        cancellationToken).ConfigureAwait(false);
                }

                return new GetOrCreateUserResult(user, wasUserCreated: false);
            }
        }

        public async Task<Dictionary<int, IReadOnlySet<ServerUserOperation>>> GetOperationsAllowedOnUsersForCurrentUserAsync(
            IEnumerable<ServerUser> users,
            int currentUserId,
            CancellationToken cancellationToken = default)
        {
            // The settings snapshot and admin flag are computed once and shared by every user in
            // the list.
            var authenticationType = _globalAppSettings.GetSnapshot().AuthenticationType();
            var isCurrentUserAdmin = await IsCurrentUserAdminAsync(cancellationToken);

            var usersOperationBuilder = new UsersAllowedOperationsBuilder(
                new UserAllowedOperationsBuilder(
                    authenticationType: authenticationType,
                    currentUserId: currentUserId,
                    isCurrentUserAdmin: isCurrentUserAdmin));

            // Keyed by UserId, so duplicate IDs in the input make ToDictionary throw.
            return users.ToDictionary(a => a.UserId, usersOperationBuilder.GetAllowedOperations);
        }

        /// <summary>
        /// An administrator's rights grant every operation.
        /// </summary>
        private Task<bool> IsCurrentUserAdminAsync(CancellationToken cancellationToken)
        {
            var token = serviceProvider.GetRequiredService<IAuthorizationTokenAccessor>().Token;
            // The check completes synchronously and is only wrapped in a Task. A token missing
            // even one Operation is not treated as admin.
            return Task.FromResult(Enum.GetValues<Operation>().All(token.IsAuthorized));
        }

    }
}
