namespace CallaVia.Studio.Services.ProjectSync.Runtime;

/// <summary>The real clock: polling waits with Task.Delay.</summary>
internal sealed class ProjectSyncSystemPollClock : IProjectSyncPollClock
{
    public Task DelayAsync(TimeSpan delay, CancellationToken cancellationToken) => Task.Delay(delay, cancellationToken);
}
