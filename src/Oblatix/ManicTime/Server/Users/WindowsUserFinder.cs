/*
 * Looks up Windows accounts and their directory details by account name or by security identifier.
 * Find and FindBySecurityId translate between NTAccount and SecurityIdentifier and return
 * WindowsUser objects wired to GetUserDetailsAsync, so that details can be fetched later.
 * GetUserDetailsAsync and FindUserAsync run directory queries on the thread pool, trying the
 * domain context first and the local machine second. Most failures are logged or caught and turned
 * into null rather than thrown.
 */
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Users;
using Oblatix.ManicTime.Shared.Windows;
using System;
using System.DirectoryServices.AccountManagement;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.Users
{
    public class WindowsUserFinder : IWindowsUserFinder
    {
        /// <summary>
        /// Returns user for given username or null if user can't be found
        /// </summary>
        [SupportedOSPlatform("windows")]
        public WindowsUser Find(string username)
        {
            // A name without a backslash or an at sign gets the machine's NetBIOS domain as a
            // prefix, so alice becomes DOMAIN\alice. Names that already contain either sign are
            // kept as given.
            var usernameWithDomain = username.Contains('\\') || username.Contains('@') ? username : SharedWindowsHelper.GetMachineNetBiosDomain() + "\\" + username;

            var ntAccount = new NTAccount(usernameWithDomain);
            try
            {
                // Translation throws when the account does not exist; IdentityNotMappedException
                // is a SystemException, so it is caught below and gives null.
                var sid = (SecurityIdentifier)ntAccount.Translate(typeof(SecurityIdentifier));
                return FindByIdentityReference(sid);
            }
            catch (SystemException)
            {
                return null;
            }
        }

        /// <summary>
        /// Returns user for given SID or null if user can't be found
        /// </summary>
        [SupportedOSPlatform("windows")]
        public WindowsUser FindBySecurityId(string securityIdentifier)
        {
            // A malformed identifier string makes the SecurityIdentifier constructor throw, and
            // that exception is not caught here.
            var sid = new SecurityIdentifier(securityIdentifier);
            return FindByIdentityReference(sid);
        }

        /// <summary>
        /// Get full name and email from AD
        /// </summary>
        [SupportedOSPlatform("windows")]
        public Task<UserDetails> GetUserDetailsAsync(string securityIdentifier, CancellationToken cancellationToken)
        {
            return Task.Run(() =>
            {
                try
                {
                    // Domain is tried before Machine, and the first context whose details have a
                    // name wins. A result with no name, or no result at all, moves on to the next
                    // context.
                    foreach (var contextType in new[] { ContextType.Domain, ContextType.Machine })
                    {
                        // Cancellation is checked only around each blocking lookup. The
                        // OperationCanceledException it throws is caught and logged below, so a
                        // task that has started still completes with null.
                        cancellationToken.ThrowIfCancellationRequested();
                        var details = GetUserDetails(securityIdentifier, contextType);
                        cancellationToken.ThrowIfCancellationRequested();
                        if (details?.Name != null)
                        {
                            return details;
                        }
                    }
                }
                catch (Exception ex)
                {
                    ApplicationLog.WriteError(ex);
                }
                
                return null;
            }, cancellationToken);
        }

        /// <summary>
        /// Returns the directory user with the given username, with its display and distinguished
        /// names, or null if it can't be found. Outside Windows it throws PlatformNotSupportedException.
        /// </summary>
        [SupportedOSPlatform("windows")]
        public Task<WindowsUser> FindUserAsync(string username, CancellationToken cancellationToken)
        {
            return Task.Run(() =>
            {
                foreach (var contextType in new[] { ContextType.Domain, ContextType.Machine })
                {
                    try
                    {
                        using var context = new PrincipalContext(contextType);
                        using var user = UserPrincipal.FindByIdentity(context, username);
                        if (user != null)
                        {
                            // The returned user gets GetUserDetailsAsync as its detail source,
                            // plus the display name found here (falling back to Name) and the
                            // distinguished name.
                            return new WindowsUser(user.Sid.ToString(), user.SamAccountName, GetUserDetailsAsync)
                            {
                                Name = user.DisplayName ?? user.Name,
                                DistinguishedName = user.DistinguishedName,
                            };
                        }
                    }
                    catch (Exception ex) when (ex is not PlatformNotSupportedException)
                    {
                        ApplicationLog.WriteError(ex);
                    }
                }

                return null;
            }, cancellationToken);
        }

        /// <summary>
        /// Looks names up one at a time, awaiting each before starting the next, and drops names
        /// that give null; found users keep the input order.
        /// </summary>
        [SupportedOSPlatform("windows")]
        public async Task<IEnumerable<WindowsUser>> FindUsersAsync(IEnumerable<string> usernames, CancellationToken cancellationToken)
        {
            var found = new List<WindowsUser>();
            foreach (var username in usernames)
            {
                if (await FindUserAsync(username, cancellationToken) is { } user)
                {
                    found.Add(user);
                }
            }
            return found;
        }

        [SupportedOSPlatform("windows")]
        private UserDetails GetUserDetails(string securityIdentifier, ContextType contextType)
        {
            try
            {
                using (var context = new PrincipalContext(contextType))
                {
                    var user = UserPrincipal.FindByIdentity(context, securityIdentifier);
                    if (user != null)
                    {
                        return new UserDetails(user.DisplayName ?? user.Name, user.EmailAddress);
                    }
                }
            }
            catch (Exception ex)
            {
                ApplicationLog.WriteError(ex);
            }

            return null;
        }

        [SupportedOSPlatform("windows")]
        private WindowsUser FindByIdentityReference(IdentityReference sid)
        {
            try
            {
                // Only IdentityNotMappedException becomes null here; other translation errors
                // propagate, and Find catches them as SystemException.
                var name = (NTAccount)sid.Translate(typeof(NTAccount));
                return new WindowsUser(sid.ToString(), name.Value, GetUserDetailsAsync);
            }
            catch (IdentityNotMappedException)
            {
                return null;
            }
        }
    }
}
