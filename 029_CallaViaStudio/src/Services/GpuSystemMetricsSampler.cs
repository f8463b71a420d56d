/*
 * Builds a metrics snapshot that pairs NVIDIA GPU usage with physical memory use, reporting memory
 * in megabytes and as a percentage; memory fields stay zero if reading fails.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Hardware.Info;
using CallaVia.Studio.Engine.Diagnostics;

namespace CallaVia.Studio.Services;

internal sealed class GpuSystemMetricsSampler : ISystemMetricsSampler
{
    private readonly IHardwareInfo _hardware = new HardwareInfo(true);
    private bool _memoryFailureReported;

    public async ValueTask<SystemMetricsSnapshot> SampleAsync(CancellationToken cancellationToken)
    {
        var gpu = await HardwareSystemMetricsSampler.ReadNvidiaGpuUsageAsync(cancellationToken).ConfigureAwait(false);

        var percent = 0.0;
        var usedMb = 0.0;
        var totalMb = 0.0;
        cancellationToken.ThrowIfCancellationRequested();
        try
        {
            _hardware.RefreshMemoryStatus();
            var total = _hardware.MemoryStatus.TotalPhysical;
            // Math.Min keeps used from going below zero when available memory reads higher than
            // total.
            var used = total - Math.Min(total, _hardware.MemoryStatus.AvailablePhysical);
            totalMb = total / 1024.0 / 1024.0;
            usedMb = used / 1024.0 / 1024.0;
            if (total > 0)
            {
                percent = used / (double)total * 100.0;
            }
        }
        catch (Exception exception)
        {
            // Only the first memory failure is logged; later failures still return zero memory
            // values.
            if (!_memoryFailureReported)
            {
                DiagnosticsLogger.Error(nameof(GpuSystemMetricsSampler), exception);
            }

            _memoryFailureReported = true;
        }

        return new SystemMetricsSnapshot(0, percent, usedMb, totalMb, gpu.Percentage, gpu.IsSupported);
    }
}
