using Oblatix.ManicTime.Shared;

namespace Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;

/// <summary>
/// The days of leave a user is allowed in a year.
/// </summary>
public record AllowedLeave(int Id, int UserId, int Year, decimal Days);

public class AnnualLeaveDatabase : InMemoryStore<AllowedLeave>
{
    public Task DeleteAsync(int id, CancellationToken cancellationToken) => RemoveWhereAsync(a => a.Id == id);
}
