using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;
using Oblatix.ManicTime.Shared.Windows;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.Users
{
    public partial class UserService : IUserService
    {
        /// <summary>
        /// Update the users full name from AD, if it exists in AD
        /// If the full name is not returned from AD, we are running 
        /// under a user that is not allowed to do domain queries.
        /// Then don't update the user on every login because it will set DisplayName back to username.
        /// </summary>
        private async Task UpdateNameFromActiveDirectory(ServerUser user, CancellationToken cancellationToken)
        {
            using var ignored = Profiler.Task($"{nameof(UserService)}.{nameof(UpdateNameFromActiveDirectory)}");

            // The directory is queried only when authentication type is "Windows". Otherwise, or
            // when the SID no longer maps to an account, the stored user is left unchanged.
            var windowsUser = _globalAppSettings.GetSnapshot().AuthenticationType() == "Windows" ? _windowsUserFinder.FindBySecurityId(user.UserKey) : null;
            if (windowsUser == null)
            {
                return;
            }

            // Details lookups share a 30-second limit with the caller's token. A null result still
            // lets a username change be saved.
            var userDetails = await windowsUser.GetUserDetailsAsync(TimeSpan.FromSeconds(30), cancellationToken);
            // Save only on a real difference. A null name or e-mail from the directory never
            // counts as a change.
            if ((userDetails != null && userDetails.Name != null && user.DisplayName != userDetails.Name) || user.Username != windowsUser.Username || (userDetails != null && userDetails.Email != null && user.Email != userDetails.Email))
            {
                // Null details or fields fall back to the stored values, so a failed lookup never
                // blanks the name or e-mail.
                await _userDatabase.SaveAsync(user.Update(windowsUser.Username, userDetails?.Name ?? user.DisplayName, user.UserKey, userDetails?.Email ?? user.Email), cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
