using Oblatix.ManicTime.Shared;

namespace Oblatix.ManicTime.Server.LeaveOfAbsence;

public record Leave(int UserId, DateOnly Date, string LeaveType);

/// <summary>
/// Users' leaves of absence.
/// </summary>
public class LeaveService : InMemoryStore<Leave>
{
    /// <summary>
    /// Removes every leave of the user, of any type and date.
    /// </summary>
    public Task DeleteAllForUserAsync(int userId, CancellationToken cancellationToken) => RemoveWhereAsync(a => a.UserId == userId);
}

public record LeaveType(string Name, int? TenantId);

/// <summary>
/// Leave types of one tenant.
/// </summary>
public class LeaveTypeDatabase : InMemoryStore<LeaveType>
{
    /// <summary>
    /// Removes only the leave types whose TenantId equals the current tenant's; other tenants'
    /// types are kept.
    /// </summary>
    public Task DeleteAllForTenantAsync(CancellationToken cancellationToken) => RemoveWhereAsync(a => a.TenantId == CurrentTenantId);
}
