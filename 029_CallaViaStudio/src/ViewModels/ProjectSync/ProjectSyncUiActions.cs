/*
 * Bundles up to eleven optional callbacks that a sync status view model can invoke: mostly
 * cancellable async operations, plus a conflict-choice handler, a predicate for whether another
 * project can be opened, and a foreground toggle. The values are set once in the constructor and
 * exposed read-only, so an instance never changes after it is built.
 */
namespace CallaVia.Studio.ViewModels.ProjectSync;

public sealed class ProjectSyncUiActions
{
    /// <summary>
    /// Shared instance with every callback null, so every action reads as absent to whoever holds
    /// it.
    /// </summary>
    public static ProjectSyncUiActions None { get; } = new(
        syncNowAsync: null,
        applyAsync: null,
        linkAsync: null,
        unlinkAsync: null,
        openOtherAsync: null,
        resolveConflictAsync: null,
        canOpenOther: null,
        refreshStatusAsync: null,
        setForegroundActive: null,
        reviewPublishAsync: null,
        reviewApplyAsync: null);

    /// <summary>
    /// Every parameter defaults to null and none is checked, so a caller can supply any subset.
    /// Each delegate is stored exactly as given, with no wrapping.
    /// </summary>
    public ProjectSyncUiActions(
        Func<CancellationToken, Task>? syncNowAsync = null,
        Func<CancellationToken, Task>? applyAsync = null,
        Func<CancellationToken, Task>? linkAsync = null,
        Func<CancellationToken, Task>? unlinkAsync = null,
        Func<CancellationToken, Task>? openOtherAsync = null,
        Func<CloudSyncConflictChoice, CancellationToken, Task>? resolveConflictAsync = null,
        Func<bool>? canOpenOther = null,
        Func<CancellationToken, Task>? refreshStatusAsync = null,
        Action<bool>? setForegroundActive = null,
        Func<CancellationToken, Task>? reviewPublishAsync = null,
        Func<CancellationToken, Task>? reviewApplyAsync = null)
    {
        SyncNowAsync = syncNowAsync;
        ApplyAsync = applyAsync;
        LinkAsync = linkAsync;
        UnlinkAsync = unlinkAsync;
        OpenOtherAsync = openOtherAsync;
        ResolveConflictAsync = resolveConflictAsync;
        CanOpenOther = canOpenOther;
        RefreshStatusAsync = refreshStatusAsync;
        SetForegroundActive = setForegroundActive;
        ReviewPublishAsync = reviewPublishAsync;
        ReviewApplyAsync = reviewApplyAsync;
    }

    /// <summary>
    /// Any of these properties may be null, as None shows, so callers must test for null before
    /// invoking.
    /// </summary>
    public Func<CancellationToken, Task>? SyncNowAsync { get; }
    public Func<CancellationToken, Task>? ApplyAsync { get; }
    public Func<CancellationToken, Task>? LinkAsync { get; }
    public Func<CancellationToken, Task>? UnlinkAsync { get; }
    public Func<CancellationToken, Task>? OpenOtherAsync { get; }
    public Func<CloudSyncConflictChoice, CancellationToken, Task>? ResolveConflictAsync { get; }
    public Func<bool>? CanOpenOther { get; }
    public Func<CancellationToken, Task>? RefreshStatusAsync { get; }
    public Action<bool>? SetForegroundActive { get; }
    public Func<CancellationToken, Task>? ReviewPublishAsync { get; }
    public Func<CancellationToken, Task>? ReviewApplyAsync { get; }
}
