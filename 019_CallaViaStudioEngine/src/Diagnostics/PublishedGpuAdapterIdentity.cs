/*
 * Pairs an adapter LUID string and an integer epoch with a constant source label.
 */
namespace CallaVia.Studio.Engine.Diagnostics;

internal sealed record PublishedGpuAdapterIdentity(string AdapterLuid, int AdapterEpoch)
{
    public string Source => "gpu_process_memory_diagnostics";
}
