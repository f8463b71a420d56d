/*
 * Wraps one diagnostic pixel probe so that render, stage and receipt hooks can call it from any
 * thread while it is being shut down. Each hook passes a lock-guarded admission check that counts
 * the call and the active callback. It then runs the probe, records any exception, and exits by
 * decrementing the active count. Render and stage share one admission flag and receipts have their
 * own, so closing admission can still let receipts through. Disposal closes both flags and
 * detaches from the registry at once if nothing is running; otherwise the last exiting callback
 * detaches and completes the drain task.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using CallaVia.Studio.Engine.Windows.Components;
using Vortice.Direct3D11;

namespace CallaVia.Studio.Engine.Windows.Diagnostics;

internal sealed class PreviewPixelProbeRegistration : IDisposable, IAsyncDisposable
{
    /// <summary>
    /// Process-wide counter; each registration takes the next value through Interlocked, so ids
    /// start at 1 and differ between registrations.
    /// </summary>
    private static long s_sessionId;

    private readonly System.Threading.Lock _gate = new();
    /// <summary>
    /// Completed once the registration has detached from its registry; continuations run
    /// asynchronously, so awaiters do not run inline inside Exit or Dispose.
    /// </summary>
    private readonly TaskCompletionSource _drain = new(
        TaskCreationOptions.RunContinuationsAsynchronously);
    private PreviewPixelProbeRegistry? _registry;
    private IPreviewPixelProbe? _probe;
    private bool _closed;
    private bool _receiptsClosed;
    private bool _disposeRequested;
    private int _activeCallbacks;
    private long _renders;
    private long _stages;
    private long _receipts;
    private long _failures;
    private PreviewPixelProbeFailure? _firstFailure;

    internal PreviewPixelProbeRegistration(
        PreviewPixelProbeRegistry registry,
        IPreviewPixelProbe probe)
    {
        _registry = registry;
        _probe = probe;
        SessionId = Interlocked.Increment(ref s_sessionId);
    }

    internal long SessionId { get; }

    internal Task DrainCompletion => _drain.Task;

    internal void CloseAdmission()
    {
        lock (_gate)
        {
            // Only stops render and stage hooks; receipts stay admitted until a failure or Dispose
            // closes them.
            _closed = true;
        }
    }

    internal PreviewPixelProbeSnapshot Snapshot()
    {
        lock (_gate)
        {
            return new PreviewPixelProbeSnapshot(
                SessionId,
                _closed,
                _receiptsClosed,
                _disposeRequested,
                _activeCallbacks,
                _renders,
                _stages,
                _receipts,
                _failures,
                _firstFailure);
        }
    }

    internal void RenderCompleted(
        D3D11CompositorDevice device,
        in PreviewFrameIdentity identity,
        bool cameraComplete)
    {
        if (!TryEnter(PreviewPixelProbeHookKind.Render, out var probe))
        {
            return;
        }

        try
        {
            probe.RenderCompleted(device, in identity, cameraComplete);
        }
        catch (Exception exception)
        {
            RecordFailure(PreviewPixelProbeHookKind.Render, identity.FrameId, exception);
        }
        finally
        {
            Exit();
        }
    }

    internal void StageCompleted(
        ID3D11DeviceContext context,
        ID3D11Texture2D texture,
        in PreviewFrameIdentity identity,
        long imageId,
        long targetRevision,
        int width,
        int height)
    {
        if (!TryEnter(PreviewPixelProbeHookKind.Stage, out var probe))
        {
            return;
        }

        try
        {
            probe.StageCompleted(
                context,
                texture,
                in identity,
                imageId,
                targetRevision,
                width,
                height);
        }
        catch (Exception exception)
        {
            RecordFailure(PreviewPixelProbeHookKind.Stage, identity.FrameId, exception);
        }
        finally
        {
            Exit();
        }
    }

    internal void FrameReceipt(in PreviewPixelProbeReceipt receipt)
    {
        // Receipts stamped with another registration's session id are dropped without being
        // counted.
        if (receipt.SessionId != SessionId)
        {
            return;
        }

        if (!TryEnter(PreviewPixelProbeHookKind.Receipt, out var probe))
        {
            return;
        }

        try
        {
            probe.FrameReceipt(in receipt);
        }
        catch (Exception exception)
        {
            RecordFailure(
                PreviewPixelProbeHookKind.Receipt,
                receipt.FrameIdentity.FrameId,
                exception);
        }
        finally
        {
            Exit();
        }
    }

    private bool TryEnter(PreviewPixelProbeHookKind kind, out IPreviewPixelProbe probe)
    {
        lock (_gate)
        {
            probe = _probe!;
            // The probe is null once teardown has detached it, and that also rejects the call.
            if ((kind == PreviewPixelProbeHookKind.Receipt
                    ? _receiptsClosed
                    : _closed) || probe is null)
            {
                return false;
            }

            _activeCallbacks++;
            switch (kind)
            {
                case PreviewPixelProbeHookKind.Render:
                    _renders++;
                    break;
                case PreviewPixelProbeHookKind.Stage:
                    _stages++;
                    break;
                case PreviewPixelProbeHookKind.Receipt:
                    _receipts++;
                    break;
            }

            return true;
        }
    }

    private void RecordFailure(
        PreviewPixelProbeHookKind kind,
        long frameId,
        Exception failure)
    {
        lock (_gate)
        {
            _failures++;
            // Only the first failure's details are kept, and later ones just raise the count. Any
            // failure closes both admissions, so a probe that throws is not called again.
            var recorded = _firstFailure ?? new PreviewPixelProbeFailure(
                SessionId,
                kind,
                frameId,
                failure.HResult,
                Stopwatch.GetTimestamp());
            _firstFailure = recorded;
            _closed = true;
            _receiptsClosed = true;
        }
    }

    private void Exit()
    {
        PreviewPixelProbeRegistry? registry = null;
        lock (_gate)
        {
            _activeCallbacks--;
            // The last callback to leave after Dispose finishes the detaching that Dispose had to
            // defer.
            if (_disposeRequested && _activeCallbacks == 0)
            {
                registry = _registry;
                _registry = null;
                _probe = null;
            }
        }

        // Called outside the lock, so the registry's lock is not taken while this one is held.
        registry?.Remove(this);
        if (registry is not null)
        {
            _drain.TrySetResult();
        }
    }

    public void Dispose()
    {
        PreviewPixelProbeRegistry? registry = null;
        lock (_gate)
        {
            _closed = true;
            _receiptsClosed = true;
            _disposeRequested = true;
            // While callbacks are still running, the registry and probe stay attached and Exit
            // finishes the teardown.
            if (_activeCallbacks == 0)
            {
                registry = _registry;
                _registry = null;
                _probe = null;
            }
        }

        registry?.Remove(this);
        if (registry is not null)
        {
            _drain.TrySetResult();
        }
    }

    public ValueTask DisposeAsync()
    {
        Dispose();
        // The task completes when the last active callback exits, or has already completed if none
        // were running.
        return new ValueTask(DrainCompletion);
    }
}
