/*
 * Turns any frame source into a read lease. A leased provider hands out its own lease. A plain
 * versioned provider's frame is wrapped in an unowned lease instead. The preview method mirrors
 * this, using the preview variants.
 */
namespace CallaVia.Studio.Engine.SceneGraph;

public static class FrameSourceReadExtensions
{
    public static bool TryAcquireRead(this IFrameSource source, out FrameReadLease lease)
    {
        ArgumentNullException.ThrowIfNull(source);
        // A leased provider's answer is returned as is, even when false, with no fallback to the
        // versioned path.
        if (source is ILeasedFrameProvider leased)
        {
            return leased.TryAcquireFrame(out lease);
        }

        if (source is IFrameProvider provider &&
            provider.TryGetVersionedFrame(out var frame, out var version))
        {
            lease = FrameReadLease.CreateUnowned(frame, version);
            return true;
        }

        // Sources matching neither interface, or reporting no frame, yield false with a default
        // lease.
        lease = default;
        return false;
    }

    public static bool TryAcquirePreviewRead(this IFrameSource source, out FrameReadLease lease)
    {
        ArgumentNullException.ThrowIfNull(source);
        if (source is ILeasedFrameProvider leased)
        {
            return leased.TryAcquirePreviewFrame(out lease);
        }

        if (source is IFrameProvider provider &&
            provider.TryGetVersionedPreviewFrame(out var frame, out var version))
        {
            lease = FrameReadLease.CreateUnowned(frame, version);
            return true;
        }

        lease = default;
        return false;
    }
}
