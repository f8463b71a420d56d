namespace CallaVia.Studio.Engine.Output.Streaming;

/// <summary>
/// Source-free, unit-testable packet admission, queue-duration and
/// congestion-sweep policy for the streaming packet queue:
///   - audio is never dropped here; hitting the audio cap is a terminal error;
///   - a video keyframe is admitted up to VideoHardCapPackets, beyond which it
///     is a terminal error;
///   - other video packets are shed once the video depth reaches
///     VideoSoftCapPackets and are a terminal error at VideoHardCapPackets.
/// </summary>
internal static class StreamingAdmissionPolicy
{
    /// <summary>Video depth at which non-keyframe video packets are shed.</summary>
    internal const int VideoSoftCapPackets = 500;
    internal const int VideoHardCapPackets = 1000;
    internal const int AudioHardCapPackets = 2000;

    internal enum PacketClass
    {
        Audio,
        VideoKeyframe,
        VideoReference,
        VideoDisposable,
        NonKeyFrame = VideoReference,
        Other = VideoDisposable,
        ReferenceVideo = VideoReference,
        DisposableVideo = VideoDisposable,
    }

    internal enum Admission
    {
        Admit,
        DropCongestion,
        FailTerminal,
    }

    internal enum CongestionSweep
    {
        None,
        Disposable,
        Reference,
    }

    internal readonly record struct CongestionDecision(
        double QueueDurationMs,
        CongestionSweep Sweep);

    /// <summary>Classifies a publishable packet by its stream index and flags.</summary>
    internal static PacketClass Classify(
        int packetStreamIndex,
        bool hasKeyFlag,
        bool hasDisposableFlag,
        int? audioStreamIndex,
        int? videoStreamIndex,
        out bool remapToVideo)
    {
        // When audio and video share one stream index, the packet is classified as video, so audio
        // caps never apply to it.
        if (audioStreamIndex is { } a
            && packetStreamIndex == a
            && (videoStreamIndex is null || videoStreamIndex.Value != a))
        {
            remapToVideo = false;
            return PacketClass.Audio;
        }

        // Remapping is requested whenever a video stream exists, even if the packet already
        // carries that index.
        remapToVideo = videoStreamIndex is not null;
        if (hasKeyFlag) return PacketClass.VideoKeyframe;
        return hasDisposableFlag
            ? PacketClass.VideoDisposable
            : PacketClass.VideoReference;
    }

    /// <summary>
    /// Keyframes and audio keep the packet-depth safety valve. Reference and
    /// disposable video packets are shed at the soft cap and fail at the hard
    /// cap.
    /// </summary>
    internal static Admission Decide(PacketClass cls, int videoDepth, int audioDepth)
    {
        switch (cls)
        {
            case PacketClass.Audio:
                return audioDepth >= AudioHardCapPackets
                    ? Admission.FailTerminal
                    : Admission.Admit;
            case PacketClass.VideoKeyframe:
                // Keyframes skip the soft cap, so a congested queue still takes the frames that
                // later packets depend on.
                return videoDepth >= VideoHardCapPackets
                    ? Admission.FailTerminal
                    : Admission.Admit;
            case PacketClass.VideoReference:
            case PacketClass.VideoDisposable:
                // The hard cap is checked first; at depth 1000 the result is FailTerminal, not a
                // drop.
                if (videoDepth >= VideoHardCapPackets) return Admission.FailTerminal;
                return videoDepth >= VideoSoftCapPackets
                    ? Admission.DropCongestion
                    : Admission.Admit;
            default:
                throw new ArgumentOutOfRangeException(nameof(cls), cls,
                    "Unknown streaming packet class.");
        }
    }

    // Uses the DTS span between the first pending non-key video packet and the
    // last queued video packet when it is valid; otherwise estimates the
    // duration from the video depth and frame rate.
    internal static double QueueDurationMs(
        long lastQueuedVideoDtsUsec,
        long firstPendingNonKeyVideoDtsUsec,
        int videoDepth,
        double frameRate)
    {
        // DTS values of zero or below are treated as unset. For example, 5,000,000 minus 4,200,000
        // µs gives 800 ms.
        if (lastQueuedVideoDtsUsec > 0L
            && firstPendingNonKeyVideoDtsUsec > 0L
            && lastQueuedVideoDtsUsec >= firstPendingNonKeyVideoDtsUsec)
        {
            return (lastQueuedVideoDtsUsec - firstPendingNonKeyVideoDtsUsec) / 1000.0;
        }

        // Fallback estimate: 120 packets at 30 fps gives 4000 ms. A non-positive rate gives 0, and
        // in that case only admission results can trigger a sweep.
        return frameRate > 0.0
            ? videoDepth / frameRate * 1000.0
            : 0.0;
    }

    internal static CongestionDecision DecideCongestionSweep(
        PacketClass packetClass,
        Admission admission,
        long lastQueuedVideoDtsUsec,
        long firstPendingNonKeyVideoDtsUsec,
        int videoDepth,
        double frameRate,
        int dropThresholdMs,
        int pFrameDropThresholdMs)
    {
        ValidateCongestionThresholds(dropThresholdMs, pFrameDropThresholdMs);
        if (packetClass == PacketClass.Audio)
            return new CongestionDecision(0.0, CongestionSweep.None);
        // Queues under five video packets are never swept, whatever their duration.
        if (videoDepth < 5)
            return new CongestionDecision(0.0, CongestionSweep.None);

        var queueDurationMs = QueueDurationMs(
            lastQueuedVideoDtsUsec,
            firstPendingNonKeyVideoDtsUsec,
            videoDepth,
            frameRate);
        // The reference sweep wins over the disposable one. For example, with thresholds 700 and
        // 900, 800 ms sweeps disposable packets and 950 ms sweeps reference packets.
        var sweep = admission == Admission.FailTerminal
            || queueDurationMs > pFrameDropThresholdMs
            ? CongestionSweep.Reference
            : (queueDurationMs > dropThresholdMs || admission == Admission.DropCongestion
                ? CongestionSweep.Disposable
                : CongestionSweep.None);

        return new CongestionDecision(queueDurationMs, sweep);
    }

    internal static void ValidateCongestionThresholds(
        int dropThresholdMs,
        int pFrameDropThresholdMs)
    {
        if (dropThresholdMs <= 0)
            throw new ArgumentOutOfRangeException(nameof(dropThresholdMs), dropThresholdMs,
                "The disposable-frame threshold must be positive.");
        // Equal thresholds are allowed, and then any duration above them goes straight to a
        // reference sweep.
        if (pFrameDropThresholdMs < dropThresholdMs)
            throw new ArgumentOutOfRangeException(nameof(pFrameDropThresholdMs), pFrameDropThresholdMs,
                "The reference-frame threshold must not be below the disposable threshold.");
    }
}
