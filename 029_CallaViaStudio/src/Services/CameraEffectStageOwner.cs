/*
 * Reference-counts users of an effect stage so the stage and its CPU input are disposed only after
 * closing has begun and the last holder has left. _state packs a closing flag in the sign bit with
 * the active-holder count in the low 31 bits. Each successful TryEnter must be paired with exactly
 * one Exit. CloseAsync blocks new entries and returns a task that completes or faults when
 * disposal finishes.
 */
using System;
using System.Threading.Tasks;
using CallaVia.Studio.Effects.Abstractions;

namespace CallaVia.Studio.Services;

internal sealed class CameraEffectStageOwner
{
    private const int ClosingFlag = unchecked((int)0x80000000);
    private const int ActiveCountMask = 0x7FFFFFFF;
    private int _state;
    private int _disposeStarted;
    private readonly TaskCompletionSource _terminal = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public CameraAiCpuInput CpuInput { get; } = new();

    public CameraEffectStageOwner(ICameraEffectStage stage)
    {
        ArgumentNullException.ThrowIfNull(stage);
        Stage = stage;
    }

    public ICameraEffectStage Stage { get; }

    public bool TryEnter()
    {
        while (true)
        {
            var current = System.Threading.Volatile.Read(ref _state);
            // Entry is refused once closing has started, or when the count is at its 31-bit
            // maximum, so the increment can never spill into the flag bit.
            if ((current & ClosingFlag) != 0 || (current & ActiveCountMask) == ActiveCountMask)
                return false;
            if (System.Threading.Interlocked.CompareExchange(ref _state, current + 1, current) == current)
                return true;
        }
    }

    public void Exit()
    {
        // The result equals ClosingFlag only when closing is set and this was the last holder. For
        // example, closing|1 decrements to closing|0.
        if (System.Threading.Interlocked.Decrement(ref _state) == ClosingFlag)
            BeginDispose();
    }

    public Task CloseAsync()
    {
        while (true)
        {
            var current = System.Threading.Volatile.Read(ref _state);
            if ((current & ClosingFlag) != 0)
                break;
            var closing = current | ClosingFlag;
            if (System.Threading.Interlocked.CompareExchange(ref _state, closing, current) == current)
            {
                // If there were no holders when the flag was set, no Exit will ever start
                // disposal, so it starts here.
                if ((current & ActiveCountMask) == 0)
                    BeginDispose();
                break;
            }
        }
        return _terminal.Task;
    }

    private void BeginDispose()
    {
        // Exit and CloseAsync can both reach this point; the exchange lets only the first one
        // start disposal.
        if (System.Threading.Interlocked.Exchange(ref _disposeStarted, 1) != 0)
            return;
        _ = System.Threading.Tasks.Task.Run(DisposeStageAsync);
    }

    private async System.Threading.Tasks.Task DisposeStageAsync()
    {
        try
        {
            await Stage.DisposeAsync().ConfigureAwait(false);
            CpuInput.Dispose();
            _terminal.TrySetResult();
        }
        catch (Exception ex)
        {
            // On failure the owner is kept in the quarantine and the exception is passed to
            // CloseAsync callers through the terminal task.
            CallaVia.Studio.Engine.Compositor.CompositorResourceQuarantine.Retain(this, ex);
            _terminal.TrySetException(ex);
        }
    }
}
