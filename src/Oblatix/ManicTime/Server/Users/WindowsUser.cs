/*
 * Represents a Windows account as a user source keyed by its security identifier string, with the
 * account name as Username. Details such as full name and email are fetched on demand through a
 * delegate given at construction; without one, GetUserDetailsAsync returns null. Create builds the
 * user from a WindowsIdentity and rejects null or anonymous identities.
 */
using System;
using System.DirectoryServices.AccountManagement;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users
{
    [SupportedOSPlatform("windows")]
    public class WindowsUser : IUserSource
    {
        private readonly Func<string, CancellationToken, Task<UserDetails>> _getUserDetailsBySidAsync;

        public string UserType => "Windows";
        public string UserKey { get; }
        public string Username { get; }

        /// <summary>
        /// The display name and distinguished name of the directory entry, when it was looked up.
        /// </summary>
        public string Name { get; init; }
        public string DistinguishedName { get; init; }

        public WindowsUser(string securityId, string username, Func<string, CancellationToken, Task<UserDetails>> getUserDetailsBySidAsync = null)
        {
            UserKey = securityId;
            Username = username;

            _getUserDetailsBySidAsync = getUserDetailsBySidAsync;
        }

        public static WindowsUser Create(WindowsIdentity windowsIdentity, Func<string, CancellationToken, Task<UserDetails>> getUserDetailsBySidAsync = null)
        {
            if (windowsIdentity == null)
            {
                throw new ArgumentNullException(nameof(windowsIdentity));
            }
            if (windowsIdentity.User == null)
            {
                throw new ArgumentException("Cannot create anonymous windows user.", nameof(windowsIdentity));
            }

            // The string form of the SID becomes UserKey, and the identity name becomes Username.
            return new WindowsUser(windowsIdentity.User.ToString(), windowsIdentity.Name, getUserDetailsBySidAsync);
        }

        /// <summary>
        /// Get user details (like full name from AD) in given timeout
        /// </summary>
        public async Task<UserDetails> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken)
        {
            if (_getUserDetailsBySidAsync == null)
            {
                return null;
            }

            // The linked source cancels when either the caller's token fires or the timeout
            // passes, for example after 30 seconds. The delegate must honour the token itself, and
            // the source is disposed once its task finishes.
            using (var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                timeoutSource.CancelAfter(timeout);
                return await _getUserDetailsBySidAsync(UserKey, timeoutSource.Token);
            }
        }
    }
}
