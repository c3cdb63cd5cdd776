/*
 * Offers a single-user form of GetAllowedOperationsAsync by wrapping the user in a one-element
 * array and unwrapping the one entry of the result; Single throws if that result holds zero or
 * several entries.
 */
using Oblatix.ManicTime.Shared.Users;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.Users
{
    public static class UserServiceExtensions
    {
        public static async Task<IReadOnlySet<ServerUserOperation>> GetAllowedOperationsAsync(this IUserService userService, ServerUser user, int currentUserId, CancellationToken cancellationToken = default)
        {

            var allowedOperations = await userService.GetAllowedOperationsAsync(new[] { user }, currentUserId, cancellationToken).ConfigureAwait(false);
            return allowedOperations.Single().Value;
        }
    }
}
