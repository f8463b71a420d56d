/*
 * Extends IFrameSource with frame fetching, plus default methods that pair a frame with the
 * FrameVersion it was read under. The versioned reads sample FrameVersion before and after the
 * fetch and accept the result only when the two values agree. They retry up to three times when a
 * concurrent update changes the version in between.
 */
namespace CallaVia.Studio.Engine.SceneGraph;

public interface IFrameProvider : IFrameSource
{
    private const int VersionedReadAttempts = 3;

    bool TryGetFrame(out FrameData frame);

    /// <summary>
    /// Unless a provider overrides it, a preview read is the same as a normal read.
    /// </summary>
    bool TryGetPreviewFrame(out FrameData frame) => TryGetFrame(out frame);

    bool TryGetVersionedFrame(out FrameData frame, out long frameVersion)
    {
        for (var attempt = 0; attempt < VersionedReadAttempts; attempt++)
        {
            var before = FrameVersion;
            if (!TryGetFrame(out frame))
            {
                var afterMiss = FrameVersion;
                // A miss with an unchanged version is a real absence of a frame and is reported at
                // once. If the version moved, a new frame may have arrived, so the loop tries
                // again.
                if (before == afterMiss)
                {
                    frameVersion = afterMiss;
                    return false;
                }

                continue;
            }

            var after = FrameVersion;
            if (before == after)
            {
                frameVersion = after;
                return true;
            }
        }

        // After three unstable attempts the read gives up with a default frame and the current
        // version, even if a frame was seen.
        frame = default;
        frameVersion = FrameVersion;
        return false;
    }

    /// <summary>
    /// This uses the same before-and-after version check as TryGetVersionedFrame, but reads through
    /// TryGetPreviewFrame.
    /// </summary>
    bool TryGetVersionedPreviewFrame(out FrameData frame, out long frameVersion)
    {
        for (var attempt = 0; attempt < VersionedReadAttempts; attempt++)
        {
            var before = FrameVersion;
            if (!TryGetPreviewFrame(out frame))
            {
                var afterMiss = FrameVersion;
                if (before == afterMiss)
                {
                    frameVersion = afterMiss;
                    return false;
                }

                continue;
            }

            var after = FrameVersion;
            if (before == after)
            {
                frameVersion = after;
                return true;
            }
        }

        frame = default;
        frameVersion = FrameVersion;
        return false;
    }
}
