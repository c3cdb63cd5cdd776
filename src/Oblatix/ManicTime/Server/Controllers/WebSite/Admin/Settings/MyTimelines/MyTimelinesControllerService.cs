/*
 * Merges a user's timeline into the same owner's server tag timeline and then deletes the source,
 * after checking that the caller may edit timelines. The source is looked up first, then the
 * owner's server tag timeline, and a merge of a timeline into itself is refused. Tags are imported
 * while the target is locked for update, and the source is then deleted under its own lock, with
 * each lock waiting up to ten seconds. MyTimelinesModule registers the service with Autofac, one
 * instance per lifetime scope.
 */
using Autofac;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.ServerTagging;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Tagging;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.Locking;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.MyTimelines;

public class MyTimelinesControllerService
{
    private readonly ITimelineService _timelineService;
    private readonly ServerTagTimelineService _serverTagTimelineService;
    private readonly TagImportService _tagImportService;
    private readonly TimelineLockService _timelineLockService;
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
    public MyTimelinesControllerService(
        ITimelineService timelineService,
        ServerTagTimelineService serverTagTimelineService,
        TagImportService tagImportService,
        TimelineLockService timelineLockService,
        IAuthorizationTokenAccessor authorizationTokenAccessor)
    {
        _timelineService = timelineService;
        _serverTagTimelineService = serverTagTimelineService;
        _tagImportService = tagImportService;
        _timelineLockService = timelineLockService;
        _authorizationTokenAccessor = authorizationTokenAccessor;
    }

    public async Task MergeTimelineIntoServerTagTimelineAsync(string sourceTimelineKey, CancellationToken cancellationToken)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditTimelines);

        // This lookup passes CancellationToken.None, so the caller's token cannot cancel it,
        // unlike every later call.
        var sourceTimeline = await _timelineService.GetTimelineAsync(sourceTimelineKey, CancellationToken.None).ConfigureAwait(false);
        if (sourceTimeline == null)
        {
            // A missing source raises NotFoundException, while each of the checks below raises
            // OperationValidationException.
            throw new NotFoundException($"Timeline {sourceTimelineKey} not found!");
        }

        var serverTagTimeline = await _serverTagTimelineService.GetServerTagTimelineAsync(sourceTimeline.OwnerId, cancellationToken).ConfigureAwait(false);
        if (serverTagTimeline == null)
        {
            throw new OperationValidationException($"Server tag timeline for user {sourceTimeline.OwnerId} not found!");
        }
        // Without this guard the import would read from and write to one timeline, and the delete
        // would then remove the server tag timeline itself.
        if (serverTagTimeline.TimelineKey == sourceTimeline.TimelineKey)
        {
            throw new OperationValidationException("Cannot merge same timeline!");
        }

        // The target lock is released before the source lock is taken, so the two are never held
        // at once; if the delete then fails, the imported tags stay in the target.
        using (await _timelineLockService.LockTimelineForUpdateAsync(serverTagTimeline.TimelineKey, TimeSpan.FromSeconds(10), cancellationToken).ConfigureAwait(false))
        {
            await _tagImportService.ImportFromTimelineAsync(serverTagTimeline, sourceTimeline, TagMode.None, cancellationToken).ConfigureAwait(false);
        }
        using (await _timelineLockService.LockTimelineForUpdateAsync(sourceTimeline.TimelineKey, TimeSpan.FromSeconds(10), cancellationToken).ConfigureAwait(false))
        {
            // The delete runs only after the import has finished, so a failed or cancelled import
            // leaves the source in place.
            await _timelineService.DeleteTimelineAsync(sourceTimeline.TimelineKey, "Merged into server tag timeline", null, cancellationToken).ConfigureAwait(false);
        }
    }
}

public class MyTimelinesModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        // InstancePerLifetimeScope gives each Autofac lifetime scope one shared instance of the
        // service.
        builder.RegisterType<MyTimelinesControllerService>()
            .InstancePerLifetimeScope();
    }
}
