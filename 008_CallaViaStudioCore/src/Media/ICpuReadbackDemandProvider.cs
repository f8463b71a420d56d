namespace CallaVia.Studio.Core.Media;

/// <summary>
/// Shared, token-based demand for CPU previews.
/// Publication within one source may be deduplicated using this count;
/// every direct non-CPU consumer remains independent and must retain
/// its own visible or exported frame lease.
/// </summary>
public interface ICpuReadbackDemandProvider
{
    /// <summary>Positive count of alive CPU-publication leases.</summary>
    int ActiveCpuReadbackLeaseCount { get; }

    /// <summary>
    /// Each lease counts toward ActiveCpuReadbackLeaseCount until it is disposed.
    /// </summary>
    IDisposable AcquireCpuReadbackLease();
}
