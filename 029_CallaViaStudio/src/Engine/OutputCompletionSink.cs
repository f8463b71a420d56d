/*
 * Holds at most one completion handler, set and cleared by compare-and-swap without locks, and
 * passes each completion to whichever handler is current, logging any exception it throws.
 */
using System;
using System.Threading;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Engine.Output;

namespace CallaVia.Studio.Engine;

/// <summary>Single-owner lock-free handoff for one worker's one top-level terminal notification.</summary>
internal sealed class OutputCompletionSink
{
    private readonly string _channel;
    private Action<RecordingOutputCompletion> _handler;

    internal OutputCompletionSink(string channel)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(channel);
        _channel = channel;
    }

    internal void Set(Action<RecordingOutputCompletion> handler)
    {
        ArgumentNullException.ThrowIfNull(handler);
        // A second Set throws; the existing handler is kept.
        if (Interlocked.CompareExchange(ref _handler, handler, null) != null)
            throw new InvalidOperationException($"{_channel} lifecycle sink is already assigned.");
    }

    internal bool Clear(Action<RecordingOutputCompletion> handler)
    {
        ArgumentNullException.ThrowIfNull(handler);
        // Clears only if the given handler is still the current one, so an owner cannot remove a
        // handler it did not install; returns whether it cleared.
        return ReferenceEquals(Interlocked.CompareExchange(ref _handler, null, handler), handler);
    }

    internal void Notify(RecordingOutputCompletion completion)
    {
        ArgumentNullException.ThrowIfNull(completion);
        var handler = Volatile.Read(ref _handler);
        // With no handler the completion is dropped; a handler read here still runs even if
        // cleared just after.
        if (handler is null)
            return;

        try
        {
            handler(completion);
        }
        catch (Exception ex)
        {
            DiagnosticsLogger.Error(
                nameof(OutputCompletionSink),
                $"{_channel} lifecycle sink failed for output id={completion.OutputId}: {ex}");
        }
    }
}
