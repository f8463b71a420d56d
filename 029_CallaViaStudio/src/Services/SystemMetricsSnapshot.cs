namespace CallaVia.Studio.Services;

/// <summary>One sample of machine load: percentages 0–100, memory in MB.</summary>
internal readonly record struct SystemMetricsSnapshot(
    double CpuUsage,
    double RamUsage,
    double RamUsedMB,
    double RamTotalMB,
    double GpuUsage,
    bool IsGpuMonitoringAvailable);
