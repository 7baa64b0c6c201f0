/*
 * Merges one timeline into its owner's server tag timeline, then deletes the source. After the
 * EditTimelines check it loads the source and then the owner's server tag timeline, and rejects a
 * merge of a timeline into itself. It then locks the target, imports the source's tags in Replace
 * mode and releases that lock, and only then locks and deletes the source. The two locks are held
 * one after the other, never together, and a failed import stops the method before anything is
 * deleted. The Autofac module registers the service once per lifetime scope.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.ServerTagging;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Tagging;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.Locking;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.MyTimelines
{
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

            var sourceTimeline = await _timelineService.GetTimelineAsync(sourceTimelineKey, CancellationToken.None).ConfigureAwait(false);
            // A missing source is reported as not found, unlike the missing server tag timeline
            // below, which counts as a validation error.
            if (sourceTimeline is null)
                throw new NotFoundException($"Timeline {sourceTimelineKey} not found!");

            var serverTagTimeline = await _serverTagTimelineService.GetServerTagTimelineAsync(sourceTimeline.OwnerId, cancellationToken).ConfigureAwait(false);
            if (serverTagTimeline is null)
                throw new OperationValidationException($"Server tag timeline for user {sourceTimeline.OwnerId} not found!");

            // Without this check the timeline would import its own tags and then be deleted,
            // losing all of its data.
            if (serverTagTimeline.TimelineKey == sourceTimeline.TimelineKey)
                throw new OperationValidationException($"Cannot merge same timeline!");

            // Waits at most ten seconds for the update lock on the target, and disposing the
            // returned handle at the end of the block releases it.
            using (await _timelineLockService.LockTimelineForUpdateAsync(serverTagTimeline.TimelineKey, TimeSpan.FromSeconds(10), cancellationToken).ConfigureAwait(false))
            {
                await _tagImportService.ImportFromTimelineAsync(serverTagTimeline, sourceTimeline, TagMode.Replace, cancellationToken).ConfigureAwait(false);
            }

            // The source gets its own lock only after the import is done, so the delete cannot run
            // while another update holds that timeline.
            using (await _timelineLockService.LockTimelineForUpdateAsync(sourceTimeline.TimelineKey, TimeSpan.FromSeconds(10), cancellationToken).ConfigureAwait(false))
            {
                await _timelineService.DeleteTimelineAsync(sourceTimeline.TimelineKey, "Merged into server tag timeline", null, cancellationToken).ConfigureAwait(false);
            }
        }
    }
}

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.MyTimelines
{
    public class MyTimelinesModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            // One instance is shared within each lifetime scope rather than created at each
            // resolve.
            builder.RegisterType<MyTimelinesControllerService>().InstancePerLifetimeScope();
        }
    }
}
