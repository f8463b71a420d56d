namespace CallaVia.Studio.Services.Recording;

/// <summary>Default bounds for the steps that settle and release one recording output.</summary>
internal static class RecordingOutputService
{
    internal static readonly TimeSpan RecordingOutputStopFinishGraceDefault = TimeSpan.FromSeconds(15);
    internal static readonly TimeSpan RecordingOutputTelemetryDiscardGraceDefault = TimeSpan.FromSeconds(2);
    internal static readonly TimeSpan RecordingOutputFinalizationDrainTimeLimitDefault = TimeSpan.FromSeconds(15);
}

/// <summary>One engine output to release after its terminal sink failure, without a stop request.</summary>
internal sealed record RecordingOutputReleaseWithoutStopRequest(
    int OutputId,
    string? Path,
    bool IsSubtitleOutput,
    string Availability);
