using Oblatix.ManicTime.Shared.Timelines;

namespace Oblatix.ManicTime.Server.ServerTagging;

/// <summary>
/// Finds a user's server tag timeline: the timeline of the server tags schema that the user owns.
/// </summary>
public class ServerTagTimelineService(ITimelineService timelineService)
{
    public const string SchemaName = "ServerTags";

    public async Task<Timeline> GetServerTagTimelineAsync(int ownerId, CancellationToken cancellationToken)
        => (await timelineService.GetTimelinesAsync(cancellationToken))
            .FirstOrDefault(a => a.OwnerId == ownerId && a.SchemaName == SchemaName);
}
