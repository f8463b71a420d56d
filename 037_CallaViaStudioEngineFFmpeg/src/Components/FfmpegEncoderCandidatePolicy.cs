/*
 * Builds the ordered list of encoder names to try for a codec. A preferred encoder comes first,
 * followed by the software encoder unless it is software itself. Otherwise the platform candidates
 * are renamed to the requested codec, de-duplicated, and the software encoder is appended last.
 */
namespace CallaVia.Studio.Engine.FFmpeg.Components;

internal static class FfmpegEncoderCandidatePolicy
{
    internal static IReadOnlyList<string> Resolve(
        VideoCodec requestedCodec,
        IReadOnlyList<string> platformCandidates,
        string? preferredEncoder = null,
        bool automaticHardware = true,
        bool allowPreferredImplementationMismatch = false)
    {
        ArgumentNullException.ThrowIfNull(platformCandidates);
        ValidateCodec(requestedCodec);
        string codecPrefix = HardwareEncoderChoiceMap.CodecPrefix(requestedCodec);
        string software = HardwareEncoderChoiceMap.SoftwareEncoder(requestedCodec);

        // A caller that allows the mismatch drops a preferred encoder of another codec family and
        // falls back to the platform candidates.
        if (allowPreferredImplementationMismatch && !string.IsNullOrWhiteSpace(preferredEncoder) &&
            HardwareEncoderChoiceMap.CodecFromEncoderName(preferredEncoder) != requestedCodec)
            preferredEncoder = null;
        // A preferred encoder from another codec family reaches this point only when the mismatch
        // is not allowed, and then throws.
        if (!string.IsNullOrWhiteSpace(preferredEncoder))
        {
            if (HardwareEncoderChoiceMap.CodecFromEncoderName(preferredEncoder) != requestedCodec)
                throw new ArgumentException(
                    "The preferred encoder must match the resolved codec family.",
                    nameof(preferredEncoder));
            return HardwareEncoderChoiceMap.FromEncoderName(preferredEncoder) ==
                HardwareEncoderChoice.Software
                ? [preferredEncoder]
                : [preferredEncoder, software];
        }

        // With automatic hardware off, platform candidates are ignored.
        if (!automaticHardware) return [software];

        List<string> candidates = new(platformCandidates.Count + 1);
        foreach (string platformCandidate in platformCandidates)
        {
            if (string.IsNullOrWhiteSpace(platformCandidate)) continue;
            // The slice keeps the underscore, so with a prefix of "hevc", "h264_nvenc" becomes
            // "hevc_nvenc". Any software platform name becomes the codec's own software encoder.
            string normalized = platformCandidate.StartsWith("h264_", StringComparison.Ordinal)
                ? codecPrefix + platformCandidate[4..]
                : HardwareEncoderChoiceMap.FromEncoderName(platformCandidate) ==
                    HardwareEncoderChoice.Software
                    ? software
                    : platformCandidate;
            // The ordinal duplicate check keeps each name at its first position.
            if (!candidates.Contains(normalized, StringComparer.Ordinal)) candidates.Add(normalized);
        }
        // The software encoder always ends the list, appended once if it is not already present.
        if (!candidates.Contains(software, StringComparer.Ordinal)) candidates.Add(software);
        return candidates;
    }

    internal static void ValidateCodec(VideoCodec codec)
    {
        // Only H.264, HEVC and AV1 pass.
        if (codec is not (VideoCodec.H264 or VideoCodec.Hevc or VideoCodec.Av1))
            throw new ArgumentOutOfRangeException(
                nameof(codec),
                codec,
                "The video codec must be explicitly supported.");
    }
}
