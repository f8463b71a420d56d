/*
 * Holds one scene item's audio source timing, buffering and servo state as an immutable value;
 * PlacementMode stays Unavailable unless set at creation.
 */
using CallaVia.Studio.Audio;

namespace CallaVia.Studio.Engine.Output;

/// <summary>Per-source audio timing and buffering diagnostics.</summary>
internal readonly record struct AudioSourceDiagnostics(int SceneItemId, string SourceId, string Name, bool IsActive,
    AudioPacketTiming? PacketTiming, long? LastPacketObservedAtNs, AudioBufferPosition BufferPosition,
    int PendingFrames, double? ServoCorrectionPpm, AudioTimingFallbackReason FallbackReason)
{
    public AudioDiagnosticPlacementMode PlacementMode { get; init; } = AudioDiagnosticPlacementMode.Unavailable;
}
