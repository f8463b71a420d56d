using CallaVia.Studio.Engine.Output;

namespace CallaVia.Studio.Engine;

/// <summary>
/// Frame-pump totals of an NDI output. <paramref name="Exact"/> is true when every committed frame
/// was consumed, dropped or failed.
/// </summary>
internal readonly record struct NdiOutputPumpDiagnostics(
    long Committed,
    OutputFramePumpDiagnostics Pump,
    bool Exact);
