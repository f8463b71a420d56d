namespace CallaVia.Studio.ScreenCapture;

/// <summary>Optional source of explicit CPU-readback transport telemetry.</summary>
public interface ICpuReadbackTelemetrySource
{
    /// <summary>Gets the current aggregate CPU-readback transport telemetry snapshot.</summary>
    CpuReadbackTelemetrySnapshot GetCpuReadbackTelemetrySnapshot();
}
