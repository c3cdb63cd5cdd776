/*
 * Decides which server users the current user may view, either among all users or among a given
 * list of ids. Both public methods go through GetUsersVisibleToCurrentUserAsync, which tries
 * shortcuts first: an empty list, multitenancy, and a request for only the current user's own id.
 * Otherwise it loads the users from the user database. It returns them whole when the
 * authorization token grants ViewUsers. If not, it keeps only the current user and the other team
 * members for whom the team checker grants ViewUsers.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Teams;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users.Filtering
{
    public class VisibleUsersChecker
    {
        private readonly IUserAccessor _userAccessor;
        private readonly IUserDatabase _userDatabase;
        private readonly IMultitenancySettings _multitenancySettings;
        private readonly TeamMembersChecker _teamMembersChecker;
        private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;

        public VisibleUsersChecker(IAuthorizationTokenAccessor authorizationTokenAccessor, IUserAccessor userAccessor, IUserDatabase userDatabase, IMultitenancySettings multitenancySettings, TeamMembersChecker teamMembersChecker)
        {
            _authorizationTokenAccessor = authorizationTokenAccessor;
            _userAccessor = userAccessor;
            _userDatabase = userDatabase;
            _multitenancySettings = multitenancySettings;
            _teamMembersChecker = teamMembersChecker;
        }

        /// <summary>
        /// Get all users current user has rights to view
        /// </summary>
        public async Task<ServerUser[]> GetAllUsersVisibleToCurrentUserAsync(CancellationToken cancellationToken = default)
        {
            return await GetUsersVisibleToCurrentUserAsync(null, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Get users from given list of user ids that current user has rights to view
        /// </summary>
        public async Task<ServerUser[]> GetUsersVisibleToCurrentUserAsync(int[] userIdsToCheck, CancellationToken cancellationToken = default)
        {
            // A null list means all users, so only a non-null empty array returns early here, with
            // no database call.
            if (userIdsToCheck?.Length == 0)
            {
                return new ServerUser[0];
            }

            if (_multitenancySettings.Enabled)
            {
                // With multitenancy the current user only ever sees itself: for example, ids [3,
                // 7] with current user 7 give just that user, and [3] gives an empty array.
                return userIdsToCheck == null || userIdsToCheck.Contains(_userAccessor.User.UserId) ? new[] { _userAccessor.User } : new ServerUser[0];
            }

            // A single id equal to the current user's is answered from the accessor, skipping the
            // database and every permission check.
            if (userIdsToCheck?.Length == 1 && userIdsToCheck[0] == _userAccessor.User.UserId)
            {
                return new[] { _userAccessor.User };
            }

            var users = userIdsToCheck == null ? await _userDatabase.GetUsersAsync(cancellationToken).ConfigureAwait(false) : await _userDatabase.GetUsersAsync(cancellationToken, userIdsToCheck).ConfigureAwait(false);

            if (_authorizationTokenAccessor.Token.IsAuthorized(Operation.ViewUsers))
            {
                return users;
            }

            var teamMembers = await _teamMembersChecker.GetOtherTeamMembersCurrentUserIsAuthorizedAsync(Operation.ViewUsers, cancellationToken).ConfigureAwait(false);

            // Only return users that current user has permission to view
            var returnUserIds = teamMembers.Select(a => a.UserId).Append(_userAccessor.User.UserId).ToHashSet();

            return users.Where(a => returnUserIds.Contains(a.UserId)).ToArray();
        }
    }
}
