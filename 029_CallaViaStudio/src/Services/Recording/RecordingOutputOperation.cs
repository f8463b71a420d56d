using CallaVia.Studio.Engine;
using CallaVia.Studio.Engine.Output;

namespace CallaVia.Studio.Services.Recording;

/// <summary>
/// One completion owner's terminal observation. The manager's operation-owned
/// reactor may complete it on the engine thread, and the fire-and-forget
/// elapsed-limit watcher observes the same task; it therefore must not call a
/// UI menu helper directly.
/// </summary>
internal sealed class RecordingOutputOperation
{
    private int _cleanupConfirmed;
    private IDisposable? _generationLease;

    internal RecordingOutputOperation(
        long recorderGeneration,
        int engineId,
        Task<RecordingOutputCompletion> terminal,
        IDisposable? generationLease = null,
        Task<RecordingOutputStartSettlement>? startSettlement = null)
    {
        // Zero and negative values are rejected, so a valid generation and engine id are always
        // positive.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(recorderGeneration);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(engineId);
        ArgumentNullException.ThrowIfNull(terminal);

        RecorderGeneration = recorderGeneration;
        EngineId = engineId;
        Terminal = terminal;
        _generationLease = generationLease;
        // With no start settlement given, the operation counts as already running with its engine
        // work settled.
        StartSettlement = startSettlement
            ?? Task.FromResult(new RecordingOutputStartSettlement(
                IsRunning: true,
                EngineExecutionSettled: true));
    }

    internal long RecorderGeneration { get; }
    internal int EngineId { get; }
    internal Task<RecordingOutputCompletion> Terminal { get; }
    internal Task<RecordingOutputStartSettlement> StartSettlement { get; }
    internal bool CleanupConfirmed => Volatile.Read(ref _cleanupConfirmed) != 0;

    /// <summary>
    /// Releases only this operation's recorder-ownership lease, and only after
    /// the owner has stopped + disposed its capture source. The next testable
    /// failure must not be able to release generation ownership ahead of that
    /// invariant-confirmation barrier under Task's unordered finalizer graph.
    /// </summary>
    internal void ConfirmCleanup()
    {
        // Set before the lease is released, so any thread that sees the lease gone also sees
        // CleanupConfirmed as true.
        Volatile.Write(ref _cleanupConfirmed, 1);
        // The exchange lets only one caller get the lease, so repeated or concurrent calls dispose
        // it at most once.
        Interlocked.Exchange(ref _generationLease, null)?.Dispose();
    }
}
