using CallaVia.Studio.Domain.Project;

namespace CallaVia.Studio.Services;

/// <summary>用户导航入口（跳过 hidden 页）。超界返回，不抛。</summary>
public interface ISlideNavigator
{
    /// <summary>
    /// Hidden pages are skipped, so this can be false even when later pages exist.
    /// </summary>
    bool CanAdvance { get; }
    bool CanRetreat { get; }
    /// <summary>
    /// Cancels any user navigation request that has not entered the renderer yet.
    /// Callers must invoke this before replacing the current document/renderer so a
    /// queued page change from the former PresentationWindow cannot run against the next
    /// one. Playback that has already started remains cancellable through its own token.
    /// </summary>
    void CancelPending();
    /// <summary>
    /// At the last visible page this returns without navigating and does not throw.
    /// </summary>
    Task AdvanceAsync(NavigationKind kind, CancellationToken ct = default);
    Task RetreatAsync(NavigationKind kind, CancellationToken ct = default);
    /// <summary>
    /// An out-of-range targetIndex returns without throwing.
    /// </summary>
    Task NavigateAsync(int targetIndex, NavigationKind kind, CancellationToken ct = default);
}
