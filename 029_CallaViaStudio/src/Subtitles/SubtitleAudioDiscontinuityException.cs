/*
 * InvalidOperationException subtype exposing a generation, audio packet flags and a timing
 * fallback reason, all read-only.
 */
using CallaVia.Studio.Audio;

namespace CallaVia.Studio.Subtitles;

public sealed class SubtitleAudioDiscontinuityException : InvalidOperationException
{
    public long Generation { get; }
    public AudioPacketFlags Flags { get; }
    public AudioTimingFallbackReason FallbackReason { get; }
}
