using Avalonia.Threading;
using CallaVia.Studio.Controls;

namespace CallaVia.Studio.ViewModels.Managers;

/// <summary>Registration whose native opening, retirement and window lifetime cannot diverge.</summary>
internal sealed class NativeProjectionRegistration
{
    /// <summary>
    /// Continuations run asynchronously so awaiters of OpeningFinished never resume inline inside
    /// FinishOpening while the window is still being completed.
    /// </summary>
    private readonly TaskCompletionSource _openingFinished = new(
        TaskCreationOptions.RunContinuationsAsynchronously);
    private int _finished;

    internal readonly string MonitorId;
    internal readonly int EngineSlot;
    internal readonly ProjectionWindow Window;
    internal readonly Action CloseNative;
    internal readonly Task Retirement;
    internal Task? RetirementObservation;
    internal bool PreserveIntent;
    internal bool CloseProcessed;
    internal bool NativeOpenReturned;
    internal EventHandler? ClosedHandler;
    internal Action? ReleaseHandler;

    internal Task OpeningFinished => _openingFinished.Task;
    internal bool Opened { get; private set; }
    internal Exception? OpeningFailure { get; private set; }

    internal NativeProjectionRegistration(
        string monitorId,
        int engineSlot,
        ProjectionWindow window,
        Action closeNative)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(monitorId);
        ArgumentNullException.ThrowIfNull(window);
        ArgumentNullException.ThrowIfNull(closeNative);

        MonitorId = monitorId;
        EngineSlot = engineSlot;
        Window = window;
        CloseNative = closeNative;
        // Retirement completes only after opening has finished and both the GPU resources and the
        // native window are gone, so it cannot complete while an open is still in flight.
        Task[] tasks = [_openingFinished.Task, window.NativeGpuRetirement, window.NativeWindowClosed];
        Retirement = Task.WhenAll(tasks);
    }

    internal void FinishOpening(bool opened, Exception? failure)
    {
        Dispatcher.UIThread.VerifyAccess();
        // Only the first call has any effect; later calls return without touching Opened,
        // OpeningFailure or the window.
        if (Interlocked.Exchange(ref _finished, 1) != 0)
        {
            return;
        }

        // Completion of the native call and retirement both queue their continuation.  A retirement
        // can therefore win that queued race even though the native window was created.  Remove this
        // uninitialized texture/swapchain path before Apply publishes either handle.
        if (opened && (Window.IsNativeCloseRequested
            || !Window.IsNativeGpuReleasePending
            || Window.NativeGpuRetirement.IsCompleted
            || Window.NativeWindowClosed.IsCompleted))
        {
            opened = false;
            failure ??= new InvalidOperationException("The projection retired before opening completed.");
        }

        Opened = opened;
        OpeningFailure = failure;
        try
        {
            Window.CompleteNativeOpening();
        }
        catch (Exception exception)
        {
            Opened = false;
            // A failure from CompleteNativeOpening is kept alongside any earlier failure instead
            // of replacing it.
            OpeningFailure = OpeningFailure is null
                ? exception
                : new AggregateException(OpeningFailure, exception);
        }
        finally
        {
            // A retirement task that won the queued-continuation race after the successful native
            // call still wins.  FinishOpening remains the only point that publishes Opened=true.
            if (Opened && (Window.IsNativeCloseRequested
                || Window.NativeGpuRetirement.IsCompleted
                || Window.NativeWindowClosed.IsCompleted))
            {
                Opened = false;
                OpeningFailure ??= new InvalidOperationException(
                    "The projection retired while opening completed.");
            }

            // Runs even when CompleteNativeOpening throws, so OpeningFinished and Retirement
            // always complete once FinishOpening has been called.
            _openingFinished.TrySetResult();
        }
    }
}
