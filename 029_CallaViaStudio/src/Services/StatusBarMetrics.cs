/*
 * Immutable value record bundling CPU, frame rate, dropped network, GPU and RAM figures.
 */
namespace CallaVia.Studio.Services;

public readonly record struct StatusBarMetrics(
    double? CpuPercent,
    double? FramesPerSecond,
    long NetworkDropped,
    bool HasStreamMetrics,
    double? GpuPercent = null,
    double? RamPercent = null);
