using Oblatix.ManicTime.Server.Security;

namespace Oblatix.ManicTime.Shared.ProductivityAndCategories.Settings;

/// <summary>
/// A productivity category assigned to a user.
/// </summary>
public record Assignment(int UserId, string Category, int? TenantId);

/// <summary>
/// Hands out updaters of the assignments; an updater changes nothing until it is committed.
/// </summary>
public class AssignmentUpdaterFactory
{
    private Assignment[] _assignments = [];

    public Assignment[] GetAll() => _assignments;

    public Task<AssignmentUpdater> CreateAsync(CancellationToken cancellationToken)
        => Task.FromResult(new AssignmentUpdater(this, _assignments.ToList()));

    public class AssignmentUpdater(AssignmentUpdaterFactory factory, List<Assignment> assignments) : IDisposable
    {
        public void Add(Assignment assignment) => assignments.Add(assignment);

        /// <summary>
        /// Deletes the assignments of the running user context's tenant.
        /// </summary>
        public void DeleteAll() => assignments.RemoveAll(a => a.TenantId == UserContextAccessor.Current?.TenantId);

        public void DeleteRange(Func<Assignment, bool> predicate) => assignments.RemoveAll(a => predicate(a));

        public Task CommitAsync(CancellationToken cancellationToken)
        {
            factory._assignments = assignments.ToArray();
            return Task.CompletedTask;
        }

        public void Dispose()
        {
        }
    }
}
