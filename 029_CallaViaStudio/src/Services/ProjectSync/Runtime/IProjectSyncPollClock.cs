/*
 * Declares the poll delay as one cancellable DelayAsync call.
 */
using CallaVia.Studio.Services.ProjectSync.Cloud;

namespace CallaVia.Studio.Services.ProjectSync.Runtime;

internal interface IProjectSyncPollClock
{
    Task DelayAsync(TimeSpan delay, CancellationToken cancellationToken);
}
