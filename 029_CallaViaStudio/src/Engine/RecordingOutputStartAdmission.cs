namespace CallaVia.Studio.Engine;

/// <summary>
/// A caller's view of one recording output start: it learns the engine id as soon as the output is
/// published (so a later failure can still roll that output back) and, exactly once, whether the
/// start completed or how its abort cleanup went.
/// </summary>
internal sealed class RecordingOutputStartAdmission
{
    private readonly Action<int>? _published;
    private int _settled;

    internal RecordingOutputStartAdmission(Action<int>? published = null)
    {
        _published = published;
    }

    internal int PublishedOutputId { get; private set; }

    internal OutputTerminalRouteGate? TerminalGate { get; private set; }

    /// <summary>Null until settled; true when the start completed or its abort cleaned up fully.</summary>
    internal bool? AbortCleanupConfirmed { get; private set; }

    internal bool? Started { get; private set; }

    internal bool? GpuRecoveryClean { get; private set; }

    internal static void Publish(RecordingOutputStartAdmission? admission, OutputTerminalRouteGate gate, int outputId)
    {
        ArgumentNullException.ThrowIfNull(gate);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(outputId);
        if (admission is null) return;
        admission.TerminalGate = gate;
        admission.PublishedOutputId = outputId;
        admission._published?.Invoke(outputId);
    }

    internal void CompleteStart(bool gpuRecoveryClean)
    {
        if (Interlocked.Exchange(ref _settled, 1) != 0) return;
        Started = true;
        GpuRecoveryClean = gpuRecoveryClean;
        AbortCleanupConfirmed = true;
    }

    internal void CompleteAbortCleanup(bool abortSucceeded)
    {
        if (Interlocked.Exchange(ref _settled, 1) != 0) return;
        Started = false;
        AbortCleanupConfirmed = abortSucceeded;
    }
}
