/*
 * Hands frame buffers from a producing thread to a dedicated consumer thread through three pinned
 * byte arrays whose roles (back, ready, front) are swapped under `_swapLock`. The producer writes
 * into the array from `BeginWrite` and calls `Commit`, which moves it to the ready slot and
 * signals the consumer. The consumer swaps ready into front and passes the pinned pointer to the
 * raw callback once, or to the program callback once per output slot. `Stop` or a terminal consume
 * failure moves the state to Stopping. The consumer's `finally` then unpins the buffers and moves
 * the state to Reaped, so the pins are released only on that thread.
 */
using System;
using System.Buffers;
using System.Runtime.InteropServices;
using System.Threading;
using CallaVia.Studio.Engine.Diagnostics;

namespace CallaVia.Studio.Engine.Output;

/// <summary>
/// Lifecycle observed by composition on its own stop budget.
/// </summary>
public enum OutputFramePumpState
{
    /// <summary>
    /// Values are stored in `_state` as ints; `Stopped` is an alias with the same value as
    /// `Reaped`.
    /// </summary>
    Active = 0,
    Stopping = 1,
    Reaped = 2,
    Stopped = Reaped
}

/// <summary>Наблюдаемое состояние pump: коммиты, consume, дропы «пусто/занято», ошибки consume.</summary>
public readonly record struct OutputFramePumpDiagnostics(
    long Committed,
    long Consumed,
    long Dropped,
    long ConsumeErrors,
    OutputFramePumpState State);

/// <summary>
/// Counts output slots from program presentations rather than whole buffers, so one commit can add
/// several.
/// </summary>
internal readonly record struct OutputFramePumpProgramDiagnostics(
    long Committed,
    long Consumed,
    long Dropped);

/// <summary>
/// Side-owned triple buffer transferring committed frame storage to its consumer thread.
/// The background thread never writes a retired buffer; disposal only releases the pump
/// when that same thread exits.
/// </summary>
public sealed class OutputFramePump : IDisposable
{
    // triple buffer: 0=back(producer) 1=front(consumer) 2=ready — swap под замком
    private readonly byte[][] _buffers = new byte[3][];
    /// <summary>
    /// Pinning keeps each array at a fixed address, so the pointers in `_ptrs` stay valid until
    /// `ReleaseResources` frees the handles.
    /// </summary>
    private readonly GCHandle[] _pins = new GCHandle[3];
    private readonly nint[] _ptrs = new nint[3];

    private readonly System.Action<nint> _consume;
    private readonly System.Action<nint, OutputFrameSpan, long>? _consumeProgram;
    /// <summary>
    /// Indexed by buffer index rather than by role, so a presentation travels with its buffer
    /// through every swap.
    /// </summary>
    private readonly OutputFrameSpan[] _presentations = new OutputFrameSpan[3];
    private readonly Action<Exception>? _terminalFailure;
    private readonly string _name;
    private readonly System.Threading.Lock _swapLock = new();
    private readonly System.Threading.AutoResetEvent _signal = new(false);
    private long _consumeErrors;
    /// <summary>
    /// The previous program commit, used to reject a changed epoch or rate and spans that go
    /// backwards.
    /// </summary>
    private OutputFrameSpan? _lastCommittedPresentation;
    private long _programCommitted;
    private long _programConsumed;
    private long _programDropped;

    /// <summary>
    /// `_back`, `_front` and `_ready` always hold some ordering of 0, 1 and 2; every swap exchanges
    /// two of them under the lock.
    /// </summary>
    private int _back;
    private int _front;
    private int _ready;

    /// <summary>
    /// True only while the ready buffer holds a committed frame the consumer has not taken.
    /// </summary>
    private bool _hasNew;
    /// <summary>
    /// Read by the consumer loop outside the lock, so it is volatile.
    /// </summary>
    private volatile bool _disposed;
    /// <summary>
    /// Held as an int so it can be written through `Volatile.Write` and cast to
    /// `OutputFramePumpState`.
    /// </summary>
    private int _state;

    private readonly Thread _thread;
    private long _committed;
    private long _consumed;
    private long _dropped;
    private OutputRuntimeMetricsSession? _runtimeMetrics;

    public OutputFramePump(string threadName, int bufferBytes, System.Action<nint> consume,
        Action<Exception>? terminalFailure = null)
        : this(threadName, bufferBytes, consume ?? throw new ArgumentNullException(nameof(consume)),
            consumeProgram: null, terminalFailure)
    {
    }

    /// <summary>
    /// Program pumps require a terminal-failure callback, so a consume exception always stops them.
    /// </summary>
    internal OutputFramePump(string threadName, int bufferBytes, Action<nint, OutputFrameSpan, long> consume,
        Action<Exception> terminalFailure)
        : this(threadName, bufferBytes, consume: null, consume ?? throw new ArgumentNullException(nameof(consume)),
            terminalFailure ?? throw new ArgumentNullException(nameof(terminalFailure)))
    {
    }

    private OutputFramePump(string threadName, int bufferBytes, System.Action<nint>? consume,
        Action<nint, OutputFrameSpan, long>? consumeProgram, Action<Exception>? terminalFailure)
    {
        // In program mode this is null; `ConsumeLoop` calls it only when `_consumeProgram` is
        // null.
        _consume = consume!;
        _consumeProgram = consumeProgram;
        _terminalFailure = terminalFailure;
        _name = threadName;
        if (bufferBytes <= 0) throw new ArgumentOutOfRangeException(nameof(bufferBytes));
        _back = 0; _front = 1; _ready = 2;
        // Counts the handles allocated so far, so the catch block frees only those.
        int pinned = 0;
        try
        {
            for (int i = 0; i < 3; i++)
            {
                _buffers[i] = new byte[bufferBytes];
                _pins[i] = GCHandle.Alloc(_buffers[i], GCHandleType.Pinned);
                _ptrs[i] = _pins[i].AddrOfPinnedObject();
                pinned++;
            }

            // A background thread does not keep the process alive if the pump is never stopped.
            _thread = new Thread(ConsumeLoop) { Name = threadName, IsBackground = true };
            _thread.Start();
        }
        catch
        {
            for (int i = 0; i < pinned; i++)
            {
                if (_pins[i].IsAllocated) _pins[i].Free();
            }

            _signal.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Only `PublishBackBufferUnderLock` moves `_back`, and it runs on commit, so the returned
    /// array stays the producer's until its next `Commit`.
    /// </summary>
    public byte[] BeginWrite()
    {
        ObjectDisposedException.ThrowIf(State != OutputFramePumpState.Active, this);
        return _buffers[_back];
    }

    /// <summary>Связать транзакционный жизненный цикл готового цепочечного запуска с потоком pump.</summary>
    internal void AttachRuntimeMetrics(OutputRuntimeMetricsSession session)
    {
        ArgumentNullException.ThrowIfNull(session);
        // Only the first session is attached; any later call throws and leaves the first in place.
        if (Interlocked.CompareExchange(ref _runtimeMetrics, session, null) is not null)
        {
            throw new InvalidOperationException(
                "Output frame pump already owns a runtime metrics session.");
        }

        using (_swapLock.EnterScope())
        {
            // Reports the current ready depth at once, so the session starts consistent with any
            // frame already pending.
            PublishRuntimeDepthUnderLock();
        }
    }

    public void Commit()
    {
        using (_swapLock.EnterScope())
        {
            ObjectDisposedException.ThrowIf(State != OutputFramePumpState.Active, this);
            // A program pump must receive a span with every buffer, so the parameterless commit is
            // refused.
            if (_consumeProgram is not null)
            {
                throw new InvalidOperationException(
                    "A program frame pump requires an output span for every committed buffer.");
            }

            PublishBackBufferUnderLock();
        }
    }

    /// <summary>Publishes the executed output presentation with the bytes committed into that buffer.</summary>
    internal void Commit(OutputFrameSpan presentation)
    {
        using (_swapLock.EnterScope())
        {
            ObjectDisposedException.ThrowIf(State != OutputFramePumpState.Active, this);
            if (_consumeProgram is null)
            {
                throw new InvalidOperationException(
                    "A raw frame pump cannot accept program presentation metadata.");
            }

            if (presentation.SlotCount <= 0 ||
                presentation.RateNumerator <= 0 ||
                presentation.RateDenominator <= 0)
            {
                throw new ArgumentException(
                    "A constructed, nonempty output span is required.", nameof(presentation));
            }

            _ = presentation.EndTimestampNs; // validates the whole span before monotonicity mutation
            if (_lastCommittedPresentation is { } previous)
            {
                if (presentation.EpochTimestampNs != previous.EpochTimestampNs ||
                    presentation.RateNumerator != previous.RateNumerator ||
                    presentation.RateDenominator != previous.RateDenominator)
                {
                    throw new ArgumentException(
                        "The program output epoch and rate cannot change within a frame pump.",
                        nameof(presentation));
                }

                // A span that starts exactly at the previous `EndSlot` or later is accepted, gaps
                // included; an earlier start is refused.
                if (presentation.FirstSlot < previous.EndSlot)
                {
                    throw new ArgumentException(
                        "Program output spans must advance without overlap or replay.",
                        nameof(presentation));
                }
            }

            // Stored under the back index before the swap, so the consumer finds it under the same
            // index after taking the buffer.
            _presentations[_back] = presentation;
            _lastCommittedPresentation = presentation;
            // Counted in slots: a span with `SlotCount` 4 adds 4 here but only 1 to `_committed`.
            Interlocked.Add(ref _programCommitted, presentation.SlotCount);
            PublishBackBufferUnderLock();
        }
    }

    private void PublishBackBufferUnderLock()
    {
        // Latest frame wins: an untaken ready frame is dropped and counted before it is replaced,
        // and its buffer becomes the new back buffer to be overwritten.
        DropReadyUnderLock();
        int swap = _ready; _ready = _back; _back = swap;
        _hasNew = true;
        Interlocked.Increment(ref _committed);
        PublishRuntimeDepthUnderLock();
        // Wakes the consumer; `AutoResetEvent` collapses several sets into one wake, which is fine
        // because only the latest frame is kept.
        _signal.Set();
    }

    private void ConsumeLoop()
    {
        try
        {
            while (!_disposed)
            {
                // The 100 ms timeout makes the loop re-check `_disposed` even when no signal
                // arrives.
                _signal.WaitOne(100);
                if (_disposed) return;

                int idx;
                OutputFrameSpan presentation;
                long visibleSlots = 0;
                using (_swapLock.EnterScope())
                {
                    // A timeout or a spurious wake finds nothing new; `continue` still leaves the
                    // lock scope.
                    if (!_hasNew) continue;
                    // The old front buffer becomes the ready slot; `_hasNew` is false, so its
                    // stale bytes are never consumed again.
                    int swap = _ready; _ready = _front; _front = swap;
                    _hasNew = false;
                    PublishRuntimeDepthUnderLock();
                    idx = _front;
                    // Copied under the lock so a later commit cannot change the span while slots
                    // are being consumed.
                    presentation = _presentations[idx];
                }

                // Consume runs outside the lock, so the producer can keep committing into the back
                // buffer; the front buffer is not touched by any swap during this call.
                try
                {
                    if (_consumeProgram is not null)
                    {
                        // Each slot gets the same buffer pointer with its own slot number,
                        // repeating one frame across the span.
                        for (long slot = presentation.FirstSlot; slot < presentation.EndSlot; slot++)
                        {
                            _consumeProgram(_ptrs[idx], presentation, slot);
                            visibleSlots++;
                            Interlocked.Increment(ref _programConsumed);
                        }
                    }
                    else
                    {
                        _consume(_ptrs[idx]);
                    }

                    Interlocked.Increment(ref _consumed);
                }
                catch (Exception ex)
                {
                    // Slots not yet delivered are counted as dropped: with `SlotCount` 4 and a
                    // throw on the third slot, `visibleSlots` is 2, so 2 are dropped.
                    if (_consumeProgram is not null)
                        ReportDroppedProgramPresentations(presentation.SlotCount - visibleSlots);
                    long errNo = Interlocked.Increment(ref _consumeErrors);
                    Volatile.Read(ref _runtimeMetrics)?.ReportConsumeFailed();
                    // Logs errors 1, 2 and 3, then only every 300th (300, 600, ...).
                    if (errNo <= 3 || errNo % 300 == 0)
                        DiagnosticsLogger.Warn(_name, $"consume-ошибка #{errNo}: {ex.GetType().Name}: {ex.Message} (кадр пропущен)");
                    // Without a terminal callback the frame is skipped and the loop keeps running;
                    // with one the pump stops and the thread exits.
                    if (_terminalFailure is not null)
                    {
                        // The state moves to Stopping before the callback, so the callback sees a
                        // pump that accepts no more commits.
                        RequestTerminalStopFromConsumer();
                        try { _terminalFailure(ex); }
                        catch (Exception callbackError)
                        {
                            DiagnosticsLogger.Error(_name, $"terminal consume-failure callback threw: {callbackError}");
                        }
                        // Returning runs the `finally`, which releases the buffers on this thread.
                        return;
                    }
                }
            }
        }
        finally
        {
            // The committing thread never writes a retired buffer; reaching disposed
            // means that thread is gone, so ownership may return to GC safely.
            ReleaseResources();
        }
    }

    /// <summary>
    /// Does the same terminal transition as `Stop` but skips the signal, since the caller is the
    /// consumer thread itself.
    /// </summary>
    private void RequestTerminalStopFromConsumer()
    {
        using (_swapLock.EnterScope())
        {
            // If `Stop` already ran, the pending frame was dropped there and nothing is left to
            // do.
            if (State != OutputFramePumpState.Active) return;
            // The sink failure wins: an unread committed frame is no longer publishable.
            DropReadyUnderLock();
            Volatile.Write(ref _state, (int)OutputFramePumpState.Stopping);
            _disposed = true;
            PublishRuntimeDepthUnderLock();
        }
    }

    public (long consumed, long dropped) Stats => (Interlocked.Read(ref _consumed), Interlocked.Read(ref _dropped));
    public long ConsumeErrors => Interlocked.Read(ref _consumeErrors);

    internal OutputFramePumpProgramDiagnostics ProgramDiagnostics => new(
        Interlocked.Read(ref _programCommitted),
        Interlocked.Read(ref _programConsumed),
        Interlocked.Read(ref _programDropped));

    public OutputFramePumpState State => (OutputFramePumpState)Volatile.Read(ref _state);

    /// <summary>
    /// Each field is read on its own, so the values may come from slightly different moments.
    /// </summary>
    public OutputFramePumpDiagnostics Diagnostics
    {
        get
        {
            var (consumed, dropped) = Stats;
            return new OutputFramePumpDiagnostics(
                Interlocked.Read(ref _committed), consumed, dropped, ConsumeErrors, State);
        }
    }

    /// <summary>
    /// Only the first call while Active publishes the stop; later calls just wait again within
    /// their own timeout.
    /// </summary>
    public OutputFramePumpStopResult Stop(TimeSpan timeout)
    {
        ValidateTimeout(timeout);
        ThreadInterruptedException? interruption = null;
        // The lock is always taken even if the caller is interrupted, so stop intent is never
        // lost.
        using (EnterTerminalSwapScope(ref interruption))
        {
            if (State == OutputFramePumpState.Active)
            {
                DropReadyUnderLock();
                PublishRuntimeDepthUnderLock();
                Volatile.Write(ref _state, (int)OutputFramePumpState.Stopping);
                _disposed = true;
                // Wakes the consumer from `WaitOne` so it sees `_disposed` without waiting for the
                // 100 ms timeout.
                _signal.Set();
            }
        }
        // An interrupt may interrupt the caller's waited budget, but it never aborts
        // publication of terminal intent. No managed buffer is returned before reap.
        if (interruption is not null)
        {
            DiagnosticsLogger.Warn("OutputFramePump",
                $"Stop lock wait interrupted for '{_name}': {interruption.Message}. " +
                "Terminal intent is published; waiting within the caller's budget while the worker retains its buffers.");
        }

        if (!WaitForTermination(timeout))
        {
            // The consumer still owns the pinned buffers; they are freed when its current consume
            // call returns.
            return OutputFramePumpStopResult.TimedOutOwned;
        }

        return OutputFramePumpStopResult.Stopped;
    }

    /// <summary>
    /// Retries the lock after each interrupt and keeps only the first interruption, for the warning
    /// in `Stop`.
    /// </summary>
    private Lock.Scope EnterTerminalSwapScope(ref ThreadInterruptedException? interruption)
    {
        while (true)
        {
            try
            {
                return _swapLock.EnterScope();
            }
            catch (ThreadInterruptedException callerInterrupt)
            {
                interruption ??= callerInterrupt;
            }
        }
    }

    public bool WaitForTermination(TimeSpan timeout)
    {
        ValidateTimeout(timeout);
        // Reaped means the buffers are already released, so no join is needed.
        if (State == OutputFramePumpState.Reaped) return true;
        // A consumer self-rejoin would keep its stack live forever. Treat it as not
        // terminated and retain ownership rather than deadlocking the caller.
        if (Thread.CurrentThread == _thread) return false;
        try
        {
            // Joining after Reaped is not needed, but before Reaped this waits for the consumer's
            // `finally` to finish.
            return _thread.Join(timeout);
        }
        catch (Exception ex) when (ex is ThreadInterruptedException or ThreadStateException)
        {
            DiagnosticsLogger.Warn("OutputFramePump", $"Join прерван: {ex.GetType().Name} — {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Runs only from the consumer's `finally`; the Reaped check makes a second entry do nothing.
    /// </summary>
    private void ReleaseResources()
    {
        using (_swapLock.EnterScope())
        {
            if (State == OutputFramePumpState.Reaped) return;
            // Later `Stop` calls see a non-Active state and never call `Set`, so the disposed
            // event is not touched again.
            _signal.Dispose();
            for (int i = 0; i < 3; i++)
            {
                if (_pins[i].IsAllocated) _pins[i].Free();
            }

            Volatile.Write(ref _state, (int)OutputFramePumpState.Reaped);
        }
    }

    private void PublishRuntimeDepthUnderLock()
    {
        OutputRuntimeMetricsSession? session = Volatile.Read(ref _runtimeMetrics);
        if (session is null) return;

        // Depth is 0 or 1 because there is a single ready slot; the high watermark becomes 1 once
        // any frame has been ready, consumed or dropped.
        int visible = _hasNew ? 1 : 0;
        bool hasHistoricalEvidence = _hasNew ||
            Interlocked.Read(ref _consumed) > 0 ||
            Interlocked.Read(ref _dropped) > 0;
        session.SetQueueDepth(OutputRuntimeQueueKind.ReadyFrame, depth: visible,
            highWatermark: hasHistoricalEvidence ? 1 : 0);
    }

    private void DropReadyUnderLock()
    {
        // Does nothing when no frame is pending, so calling it at stop time is harmless.
        if (!_hasNew) return;
        _hasNew = false;
        Interlocked.Increment(ref _dropped);
        if (_consumeProgram is not null)
        {
            // Program pumps report a drop as the slots of that presentation; raw pumps report a
            // drop as one frame.
            ReportDroppedProgramPresentations(_presentations[_ready].SlotCount);
        }
        else
        {
            Volatile.Read(ref _runtimeMetrics)?.AddSinkQueueDropped(1);
        }
    }

    private void ReportDroppedProgramPresentations(long count)
    {
        // Zero or negative counts, such as a failure after every slot was delivered, report
        // nothing.
        if (count <= 0) return;
        Interlocked.Add(ref _programDropped, count);
        Volatile.Read(ref _runtimeMetrics)?.AddSinkQueueDropped(count);
    }

    private static void ValidateTimeout(TimeSpan timeout)
    {
        // Accepts zero up to `int.MaxValue` milliseconds, plus `Timeout.InfiniteTimeSpan`; these
        // are the values `Thread.Join` takes.
        if ((timeout < TimeSpan.Zero && timeout != Timeout.InfiniteTimeSpan)
            || timeout > TimeSpan.FromMilliseconds(int.MaxValue))
        {
            throw new ArgumentOutOfRangeException(nameof(timeout));
        }
    }

    /// <summary>Совместимый dispose: мягкий Stop, без жесткого обрыва.</summary>
    public void Dispose()
    {
        // Gives the consumer one second; if it is still inside consume, the buffers stay pinned
        // until it returns.
        var result = Stop(TimeSpan.FromSeconds(1));
        if (result == OutputFramePumpStopResult.TimedOutOwned)
        {
            DiagnosticsLogger.Warn("OutputFramePump",
                "consume-поток не завершился за 1с — pump сохраняет владение pinned-буферами и освободит их после возврата consume.");
        }
    }
}
