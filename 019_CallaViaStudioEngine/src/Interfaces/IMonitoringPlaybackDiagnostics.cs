/*
 * Exposes monitoring playback statistics to diagnostics readers.
 */
using CallaVia.Studio.Engine.Output;

namespace CallaVia.Studio.Engine.Interfaces;

public interface IMonitoringPlaybackDiagnostics
{
    MonitoringPlaybackStats MonitoringStatistics { get; }
}
