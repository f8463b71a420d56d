/*
 * Tracks per-adapter GPU memory peaks. SelectAdapter starts a new epoch and zeroes both high-water
 * marks when the adapter changes, Record folds each usage sample into the peaks and reports
 * recovery after a failure, and Fail marks the failing state.
 */
namespace CallaVia.Studio.Engine.Diagnostics;

/// <summary>
/// Keeps DXGI's adapter-local high-water marks meaningful. Selecting a
/// different LUID starts a new epoch and resets the peaks; reselecting the
/// current LUID is idempotent.
/// </summary>
internal sealed class GpuMemoryEpochTracker
{
    private long _localHighWater;
    private long _nonLocalHighWater;
    private bool _failing;

    internal long AdapterLuid { get; private set; }
    internal int Epoch { get; private set; }

    internal bool SelectAdapter(long luid)
    {
        // Epoch 0 means nothing is selected yet, so even luid 0 on the first call starts epoch 1.
        if (luid == AdapterLuid && Epoch != 0) return false;
        AdapterLuid = luid;
        Epoch++;
        _localHighWater = 0;
        _nonLocalHighWater = 0;
        return true;
    }

    internal GpuProcessMemoryDiagnostics Record(
        long localUsage,
        long localBudget,
        long nonLocalUsage,
        long nonLocalBudget,
        out bool recovered)
    {
        // Recovered is true only for the first Record after Fail.
        recovered = _failing;
        _failing = false;
        _localHighWater = Math.Max(_localHighWater, localUsage);
        _nonLocalHighWater = Math.Max(_nonLocalHighWater, nonLocalUsage);
        return new GpuProcessMemoryDiagnostics(
            AdapterLuid,
            Epoch,
            localUsage,
            localBudget,
            _localHighWater,
            nonLocalUsage,
            nonLocalBudget,
            _nonLocalHighWater);
    }

    internal bool Fail()
    {
        bool firstFailure = !_failing;
        _failing = true;
        return firstFailure;
    }
}
