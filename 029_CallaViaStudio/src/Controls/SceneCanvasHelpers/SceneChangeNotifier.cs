/*
 * Coalesces bursts of element-change notifications into one Scene.NotifyElementsModified call on
 * the UI thread. Notify keeps only the latest change type and elements and starts a
 * Background-priority timer on the first call of a burst. The timer tick forwards that snapshot
 * and clears the pending state. Changing the scene or disposing drops pending work.
 */
using Avalonia.Threading;
using System;
using System.Collections.Generic;
using System.Linq;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Project;

namespace CallaVia.Studio.Controls.SceneCanvasHelpers;

public sealed class SceneChangeNotifier : IDisposable
{
    private readonly DispatcherTimer _timer;
    private readonly List<SceneElement> _pendingElements = new();

    private bool _hasPending;
    private bool _disposed;
    private SceneElementChangeType _pendingChangeType;

    private Scene? _scene;

    public SceneChangeNotifier(int debounceMs = 50)
    {
        Dispatcher.UIThread.VerifyAccess();
        // Zero or negative delays throw.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(debounceMs);

        _timer = new DispatcherTimer(
            TimeSpan.FromMilliseconds(debounceMs),
            DispatcherPriority.Background,
            Dispatcher.UIThread);

        _timer.Tick += OnTimerTick;
    }

    public void SetScene(Scene? scene)
    {
        Dispatcher.UIThread.VerifyAccess();
        ObjectDisposedException.ThrowIf(_disposed, this);

        if (ReferenceEquals(_scene, scene))
            return;

        // Drops changes queued for the previous scene so they are not delivered to the new one.
        CancelPending();

        _scene = scene;
    }

    public void Notify(
        SceneElementChangeType changeType,
        IEnumerable<SceneElement>? elements)
    {
        Dispatcher.UIThread.VerifyAccess();
        ObjectDisposedException.ThrowIf(_disposed, this);

        if (_scene == null)
            return;

        // Each call replaces what is pending. For example, Notify(A,[x]) then Notify(B,[y]) within
        // the delay delivers only B with [y].
        _pendingChangeType = changeType;

        _pendingElements.Clear();

        if (elements != null)
            _pendingElements.AddRange(elements);

        // The timer is not restarted, so delivery happens one delay after the first call of a
        // burst, not the last.
        if (_hasPending)
            return;

        _hasPending = true;

        _timer.Start();
    }

    private void OnTimerTick(object? sender, EventArgs e)
    {
        Dispatcher.UIThread.VerifyAccess();

        Scene? scene = _scene;

        if (_disposed || !_hasPending || scene == null)
        {
            CancelPending();
            return;
        }

        SceneElementChangeType changeType =
            _pendingChangeType;

        // Copied before CancelPending clears the list.
        SceneElement[] elements =
            _pendingElements.ToArray();

        // State is reset before the call, so a Notify raised during NotifyElementsModified starts
        // a new burst.
        CancelPending();

        scene.NotifyElementsModified(
            elements,
            changeType);
    }

    private void CancelPending()
    {
        _timer.Stop();

        _hasPending = false;

        _pendingElements.Clear();
    }

    public void Dispose()
    {
        Dispatcher.UIThread.VerifyAccess();

        if (_disposed)
            return;

        _disposed = true;

        CancelPending();

        _scene = null;

        // Detaches the handler so the timer no longer calls into this instance.
        _timer.Tick -= OnTimerTick;
    }
}
