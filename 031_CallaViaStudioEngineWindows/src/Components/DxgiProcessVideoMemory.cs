using System.Threading;
using Vortice.DXGI;
using CallaVia.Studio.Engine.Diagnostics;

namespace CallaVia.Studio.Engine.Windows.Components;

/// <summary>
/// Per-process GPU video memory from the DXGI memory manager that owns the LIVE shared device.
///
/// The adapter is resolved from the shared device's adapter LUID rather than from enumeration
/// order. For that adapter it queries the Local and NonLocal segment groups. An adapter change
/// starts a new epoch, so high-water marks restart.
///
/// A missing adapter or a failed query reports <c>null</c>. The cached adapter is then eligible
/// for a retry. A recovery after a failure is logged once.
///
/// Lock discipline: every Vortice / DXGI COM call runs under <see cref="Gate"/>. SharpGen objects
/// are disposed in the same scope.
/// </summary>
internal static class DxgiProcessVideoMemory
{
    /// <summary>
    /// Serializes every DXGI call and every read or write of the cached adapter and LUID, because
    /// the memory sampler may call Query from any thread.
    /// </summary>
    static readonly Lock Gate = new();
    static readonly GpuMemoryEpochTracker Epochs = new();

    static IDXGIAdapter3? _adapter;
    static long _adapterLuid;

    /// <summary>
    /// Hands this process's DXGI per-process query to the engine's memory sampler.
    /// </summary>
    internal static void Register()
    {
        CallaVia.Studio.Engine.Diagnostics.MemoryCacheGauges.SetGpuMemorySource(static () => Query());
    }

    internal static GpuProcessMemoryDiagnostics? Query()
    {
        long luid = SharedGpuDevice.AdapterLuid;
        // A LUID of zero means the shared device has no adapter yet, so this returns before taking
        // the lock or touching DXGI.
        if (luid == 0)
        {
            return null;
        }

        using (Gate.EnterScope())
        {
            try
            {
                // Re-acquire on a changed LUID.
                if (_adapter is null || _adapterLuid != luid)
                {
                    // Releases the old COM adapter before replacing it, so a LUID change does not
                    // leak the previous IDXGIAdapter3.
                    _adapter?.Dispose();
                    _adapter = FindAdapter(luid);
                    // The LUID is stored even when FindAdapter returns null. The next call then
                    // skips enumeration for the same LUID and reports the failure again through
                    // ReportFailure.
                    _adapterLuid = luid;
                }
                if (_adapter is null)
                {
                    ReportFailure($"adapter 0x{luid:X} of the shared device is not enumerable");
                    return null;
                }

                // Adapter change → new epoch: a different adapter has different memory and is
                // not comparable to the previous adapter's high-water marks.
                if (Epochs.SelectAdapter(luid) && Epochs.Epoch > 1)
                {
                    DiagnosticsLogger.Log(
                        nameof(DxgiProcessVideoMemory),
                        $"gpu_memory: adapter changed to 0x{luid:X}, epoch {Epochs.Epoch}; high-water marks restart.");
                }

                // Node index 0 is queried for both groups. Local is the adapter's own memory and
                // NonLocal is system memory the GPU can reach.
                QueryVideoMemoryInfo primary = _adapter.QueryVideoMemoryInfo(0, MemorySegmentGroup.Local);
                QueryVideoMemoryInfo nonLocal = _adapter.QueryVideoMemoryInfo(0, MemorySegmentGroup.NonLocal);
                // The ulong usage and budget values are cast to long, which wraps only above
                // long.MaxValue bytes.
                GpuProcessMemoryDiagnostics diag = Epochs.Record(
                    (long)primary.CurrentUsage, (long)primary.Budget,
                    (long)nonLocal.CurrentUsage, (long)nonLocal.Budget,
                    out bool recovered);
                if (recovered)
                {
                    DiagnosticsLogger.Log(nameof(DxgiProcessVideoMemory), "gpu_memory: QueryVideoMemoryInfo recovered.");
                }
                return diag;
            }
            catch (SharpGen.Runtime.SharpGenException ex)
            {
                // Drops the cached adapter after a COM failure so the next call enumerates again
                // instead of reusing a possibly stale interface.
                _adapter?.Dispose();
                _adapter = null;
                ReportFailure($"QueryVideoMemoryInfo failed: {ex.ResultCode}");
                return null;
            }
        }
    }

    static void ReportFailure(string reason)
    {
        // Fail() decides whether this failure gets logged, which keeps repeated failures from
        // flooding the log with one warning per sample.
        if (Epochs.Fail())
        {
            DiagnosticsLogger.Warn(nameof(DxgiProcessVideoMemory), reason + "; gpu_memory is unavailable until it recovers.");
        }
    }

    static IDXGIAdapter3? FindAdapter(long luid)
    {
        using IDXGIFactory1 factory = DXGI.CreateDXGIFactory1<IDXGIFactory1>();
        // Enumeration stops at the first unsuccessful HRESULT, which normally means the index has
        // run past the last adapter.
        for (int i = 0; factory.EnumAdapters1((uint)i, out IDXGIAdapter1 adapter).Success; i++)
        {
            // Each enumerated adapter is disposed. The returned IDXGIAdapter3 is a separate
            // reference obtained by QueryInterface, so it outlives this scope.
            using (adapter)
            {
                if ((long)adapter.Description1.Luid == luid)
                {
                    // QI can still fail if the adapter has no IDXGIAdapter3; the result is null then.
                    return adapter.QueryInterfaceOrNull<IDXGIAdapter3>();
                }
            }
        }
        return null;
    }
}
