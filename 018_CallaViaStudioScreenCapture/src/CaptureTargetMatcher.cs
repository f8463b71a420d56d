using System.Diagnostics.CodeAnalysis;
using CallaVia.Studio.ScreenCapture.Models;

namespace CallaVia.Studio.ScreenCapture;

/// <summary>
/// Resolves a persisted capture-target selection against the targets the screen enumerator reports
/// right now. The window key preserves the enumerator's exact process-name and title bytes.
/// No match means the target is absent.
/// </summary>
public readonly record struct CaptureWindowResolution(
    [property: MaybeNull, AllowNull]
    CaptureWindow Window,
    string SelectionKey,
    CaptureWindowResolutionProvenance Provenance)
{
    /// <summary>
    /// Only the explicit-user-selection provenance lets a resolution grant input authority; every
    /// other provenance, including explicit capture selection, never does.
    /// </summary>
    public bool HasWindow => Window is not null;
    public bool CanGrantInputAuthority =>
        Provenance == CaptureWindowResolutionProvenance.ExplicitUserSelection;

    public static CaptureWindowResolution FromExplicitUserSelection(CaptureWindow window)
    {
        ArgumentNullException.ThrowIfNull(window);
        return new CaptureWindowResolution(
            window,
            CaptureTargetMatcher.WindowKey(window),
            CaptureWindowResolutionProvenance.ExplicitUserSelection);
    }

    public static CaptureWindowResolution FromUnspecified(CaptureWindow window)
    {
        ArgumentNullException.ThrowIfNull(window);
        return new CaptureWindowResolution(
            window,
            CaptureTargetMatcher.WindowKey(window),
            CaptureWindowResolutionProvenance.Unspecified);
    }

    /// <summary>
    /// A non-transferable capture selection made through a trusted capture/window picker.
    /// It can make an exact match live, but transient catalog salvage must not upgrade it
    /// into recording input authority.
    /// </summary>
    public static CaptureWindowResolution FromExplicitCaptureSelection(CaptureWindow window)
    {
        ArgumentNullException.ThrowIfNull(window);
        return new CaptureWindowResolution(
            window,
            CaptureTargetMatcher.WindowKey(window),
            CaptureWindowResolutionProvenance.ExplicitCaptureSelection);
    }

    /// <summary>
    /// Downgrades an input-granting selection to an exact persisted key so it can still capture,
    /// while any other provenance is returned unchanged.
    /// </summary>
    public CaptureWindowResolution WithoutTransientInputAuthority() =>
        Provenance == CaptureWindowResolutionProvenance.ExplicitUserSelection
            ? this with { Provenance = CaptureWindowResolutionProvenance.ExactPersistedKey }
            : this;
}

public static class CaptureTargetMatcher
{
    /// <summary>Stable key shared by the transient picker and project persistence.</summary>
    public static string WindowKey(CaptureWindow w) => w.ProcessName + ":" + w.Title;

    /// <summary>
    /// The monitor this selection names, or <c>null</c> if that monitor is not currently
    /// plugged in. An empty selection (the last-good-entry rule never wanted one) resolves to
    /// the primary monitor.
    /// </summary>
    public static ScreenCaptureDevice? ResolveMonitor(
        IReadOnlyList<ScreenCaptureDevice> monitors, string selectedId)
    {
        // With no monitors there is nothing to fall back to, so even an empty selection resolves
        // to null.
        if (monitors.Count == 0)
        {
            return null;
        }

        if (string.IsNullOrEmpty(selectedId))
        {
            foreach (var m in monitors)
            {
                if (m.IsPrimary)
                {
                    return m;
                }
            }

            // No monitor is flagged primary, so the first enumerated one stands in.
            return monitors[0];
        }

        foreach (var m in monitors)
        {
            if (m.Id == selectedId)
            {
                return m;
            }
        }

        // A project saved on another PC stores a plugin-defined selection key that this
        // PC's displays cannot match. Fall back to the stable monitor identity so the
        // imported project still retains its configured monitor without making project
        // import depend on another machine's live capture enumerator.
        foreach (var m in monitors)
        {
            // Checked only after every Id fails, so a live Id match always wins over a
            // ConnectionId match.
            if (m.ConnectionId == selectedId)
            {
                return m;
            }
        }

        return null;
    }

    /// <summary>
    /// The window this selection names, or <c>null</c> if that window is not currently open.
    /// An empty selection resolves to the first window.
    /// </summary>
    public static CaptureWindow? ResolveWindow(
        IReadOnlyList<CaptureWindow> windows, string selectedKey) =>
        ResolveWindowWithProvenance(windows, selectedKey).Window;

    internal static CaptureWindowResolution ResolveWindowWithNativeIdentity(
        CaptureWindowResolution selection,
        ICapturedWindowPointerNativeApi native,
        Func<IReadOnlyList<CaptureWindow>> enumerateWindows)
    {
        ArgumentNullException.ThrowIfNull(native);
        ArgumentNullException.ThrowIfNull(enumerateWindows);

        bool explicitCaptureSelection =
            selection.Provenance == CaptureWindowResolutionProvenance.ExplicitCaptureSelection;
        // Only provenances from an explicit pick may reuse the stored handle; it must still be a
        // live window owned by the same pid and report a positive client size.
        if ((selection.CanGrantInputAuthority || explicitCaptureSelection) &&
            selection.Window is { } selected &&
            HasMatchingNativeWindowProcess(selected, native) &&
            native.TryGetClientSize(selected.Handle, out int actualWidth, out int actualHeight) &&
            actualWidth > 0 && actualHeight > 0)
        {
            // The stored size may be stale, so the live client size replaces it; for example a
            // 1280x720 selection becomes 1600x900 if the window was resized.
            return selection with { Window = selected with { Width = actualWidth, Height = actualHeight } };
        }

        if (explicitCaptureSelection)
        {
            // An explicit non-input selection is still authoritative. If the native-object
            // check fails, do not silently substitute another window with the same computed
            // process/title key merely to make it capturable.
            return selection with { Window = null };
        }

        // Other provenances, or an input-granting selection whose native check failed, fall back
        // to key lookup in a fresh enumeration and so lose their original provenance.
        return ResolveWindowWithProvenance(enumerateWindows(), selection.SelectionKey);
    }

    /// <summary>
    /// A zero handle or non-positive pid fails before any native call; the pid comparison guards
    /// against a recycled handle now owned by another process.
    /// </summary>
    internal static bool HasMatchingNativeWindowProcess(
        CaptureWindow window, ICapturedWindowPointerNativeApi native) =>
        window.Handle != nint.Zero && window.Pid > 0 &&
        native.IsWindow(window.Handle) &&
        native.TryGetProcessId(window.Handle, out int actualPid) && actualPid == window.Pid;

    /// <summary>
    /// Resolves a persisted window key while preserving whether the returned peer is an
    /// exact identity match or only a same-process salvage candidate.
    /// </summary>
    public static CaptureWindowResolution ResolveWindowWithProvenance(
        IReadOnlyList<CaptureWindow> windows, string selectedKey)
    {
        // A null key is treated as an empty key, which selects the first window.
        var normalizedKey = selectedKey ?? string.Empty;
        if (windows.Count == 0)
            return new(null, normalizedKey, CaptureWindowResolutionProvenance.Unavailable);
        if (normalizedKey.Length == 0)
            return new(windows[0], normalizedKey, CaptureWindowResolutionProvenance.DefaultSelection);

        foreach (var w in windows)
        {
            if (WindowKey(w) == normalizedKey)
            {
                return new(w, normalizedKey, CaptureWindowResolutionProvenance.ExactPersistedKey);
            }
        }

        // The key splits at its first colon, so a colon inside the process name would end up in
        // the title. A key starting with a colon, or lacking one, has no process name and cannot
        // be salvaged.
        int colon = normalizedKey.IndexOf(':');
        if (colon <= 0)
            return new(null, normalizedKey, CaptureWindowResolutionProvenance.Unavailable);
        var processName = normalizedKey[..colon];
        foreach (var w in windows)
        {
            // Returns the first window of the same process in enumeration order, even if its title
            // differs; for example "app:Doc1" may resolve to "app:Doc2".
            if (w.ProcessName == processName)
            {
                return new(w, normalizedKey, CaptureWindowResolutionProvenance.SameProcessFallback);
            }
        }

        return new(null, normalizedKey, CaptureWindowResolutionProvenance.Unavailable);
    }

    /// <summary>
    /// The target a persisted selection names right now, for handing to
    /// <c>IScreenCaptureEngine.SwitchToMonitor</c>: the resolved device when it is currently
    /// plugged in, otherwise a matcher-only request shaped exactly like a live device (every
    /// field the engine's matcher reads — an <c>Id</c>, or a <c>ConnectionId</c> and position)
    /// so the trusted platform engine applies the same resolution to it — in particular the
    /// <see cref="ResolveMonitor"/> portable-project fallback — without this layer
    /// duplicating either matcher. It is
    /// correctly NOT treated as the live monitor: as a live device it would also fail the captor's
    /// already-current and not-plugged-in tests, checked against the live enumerator rather than the
    /// request. Pure — it never touches the capture library.
    /// </summary>
    public static ScreenCaptureDevice DesiredMonitor(string selectedId) => new(
        selectedId, selectedId, 0, 0, false, nint.Zero);

    /// <summary>
    /// The target a persisted <see cref="WindowKey"/> names right now, for handing to
    /// <c>IScreenCaptureEngine.SwitchToWindow</c>: the resolved window when it is currently open,
    /// otherwise a matcher-only request whose process name and title are the persisted key's own two
    /// halves — the only inputs the engine's matcher ever reads — so the engine resolves with
    /// it. The same not-live caveat as <see cref="DesiredMonitor"/>.
    /// </summary>
    public static CaptureWindow? DesiredWindow(string selectedKey)
    {
        // Same first-colon split as key matching; null when no process name can be recovered. A
        // null key throws here rather than being normalized.
        int colon = selectedKey.IndexOf(':');
        return colon <= 0 ? null : new CaptureWindow(
            nint.Zero, selectedKey[(colon + 1)..], selectedKey[..colon], 0, 0, 0, null);
    }
}
