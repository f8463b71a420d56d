using System.Diagnostics;
using System.Runtime.ExceptionServices;
using CallaVia.Studio.Engine.Diagnostics;

namespace CallaVia.Studio.Engine.Windows.Compositor;

/// <summary>
/// Bounded, shape-preserving home for a renderer's pooled full-frame surfaces: World can be
/// wide, Preview 1:1, and Projection portrait, so trading width for height frees little
/// while stranding the old texture. Allocations ride at most
/// <see cref="MaxSlots"/> deliberate shapes (granularity-aligned, at least the requested
/// frame, bounded by caller-held limits the device can actually create); the output always
/// comes from the smallest cached surface covering the request (rect clipping makes the
/// oversize invisible). Without a covering cached surface the request takes an empty slot
/// or grows the slot whose growth retains the fewest pixels; when even that retains more
/// than one bounding surface would, all slots collapse into that bounding surface. Each
/// slot's use is measured over its own resolution window, and an idle trim releases a slot
/// whose window carried no render or needed less than half of its pixels.
/// </summary>
/// <remarks>
/// Every decision runs under the renderer's composition lock. Only a replacement's
/// predecessor is destroyed: the caller renders before releasing that lock, so the new
/// resource is available immediately and no frame can present a released resource.
/// </remarks>
internal abstract class ShapeFittedSlots<T> : IDisposable
    where T : class
{
    internal const int MaxSlots = 2;
    internal const int Granularity = 256;

    private readonly Slot?[] _slots = new Slot?[MaxSlots];
    private readonly List<T> _retired = [];
    private readonly int _bytesPerPixel;
    private bool _disposed;

    protected ShapeFittedSlots(int bytesPerPixel)
    {
        _bytesPerPixel = bytesPerPixel;
    }

    internal long RetainedBytes { get; private set; }

    internal long Allocations { get; private set; }

    internal long Replacements { get; private set; }

    internal IReadOnlyList<T> Resources
    {
        get
        {
            var resources = new List<T>(MaxSlots);

            foreach (var slot in _slots)
            {
                if (slot is not null)
                {
                    resources.Add(slot.Resource);
                }
            }

            return resources;
        }
    }

    /// <summary>
    /// A resource of at least (<paramref name="width"/>, <paramref name="height"/>) for the
    /// caller to render into; the caller renders the exact rect it wants to show.
    /// </summary>
    internal T Acquire(int width, int height, int maxWidth, int maxHeight)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(width);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(height);

        Slot? covering = null;

        foreach (var slot in _slots)
        {
            // Picks the smallest-area covering slot, so a small request does not pin the larger
            // texture's window peak.
            if (slot is not null && slot.Width >= width && slot.Height >= height
                && (covering is null || slot.Pixels < covering.Pixels))
            {
                covering = slot;
            }
        }

        if (covering is not null)
        {
            covering.Note(width, height);
            return covering.Resource;
        }

        int frameWidth = Extent(width, maxWidth);
        int frameHeight = Extent(height, maxHeight);
        long retainedPixels = RetainedPixels();
        long bestCost = long.MaxValue;
        int replacementIndex = -1;
        // -1 when every slot is occupied.
        int emptyIndex = Array.IndexOf(_slots, null);

        if (emptyIndex >= 0)
        {
            // Cost counts total pixels kept after the allocation: all existing slots plus the new
            // frame.
            bestCost = retainedPixels + (long)frameWidth * frameHeight;
        }

        int boundingWidth = frameWidth;
        int boundingHeight = frameHeight;

        for (int index = 0; index < _slots.Length; index++)
        {
            var slot = _slots[index];
            if (slot is null)
            {
                continue;
            }

            boundingWidth = Math.Max(boundingWidth, slot.Width);
            boundingHeight = Math.Max(boundingHeight, slot.Height);

            // Growing a slot replaces its area with the union of its size and the frame, e.g.
            // slots 1024×1024 and 2048×512 plus a 512×2048 frame: growing the first gives 2048×512
            // + 1024×2048 = 3,145,728.
            long cost = retainedPixels - slot.Pixels
                + (long)Math.Max(slot.Width, frameWidth) * Math.Max(slot.Height, frameHeight);
            // Ties prefer growing a later slot over using an empty one.
            if (cost <= bestCost)
            {
                bestCost = cost;
                replacementIndex = index;
            }
        }

        // With the example, the bounding 2048×2048 is 4,194,304, so growing wins; collapse only
        // happens when every option keeps more than one surface covering all shapes.
        if (bestCost > (long)boundingWidth * boundingHeight)
        {
            return Collapse(boundingWidth, boundingHeight, width, height);
        }

        if (replacementIndex >= 0)
        {
            var replaced = _slots[replacementIndex]!;
            return Replace(
                replacementIndex,
                Math.Max(replaced.Width, frameWidth),
                Math.Max(replaced.Height, frameHeight),
                width,
                height);
        }

        return Replace(emptyIndex, frameWidth, frameHeight, width, height);
    }

    /// <summary>True when any slot's resolution window has elapsed, so a trim can act.</summary>
    internal bool HasExpiredWindow(long now, long window)
    {
        foreach (var slot in _slots)
        {
            if (slot is not null && now - slot.WindowStart >= window)
            {
                return true;
            }
        }

        return false;
    }

    public void Dispose()
    {
        // A repeated Dispose still proceeds while retired resources remain, retrying their
        // release.
        if (_disposed && _retired.Count == 0)
        {
            return;
        }

        // Slots are emptied before destruction so a throwing Destroy cannot leave a pooled
        // resource handed out again.
        _disposed = true;
        var resources = new List<T>(MaxSlots + _retired.Count);

        for (int index = 0; index < _slots.Length; index++)
        {
            var slot = _slots[index];
            if (slot is not null)
            {
                resources.Add(slot.Resource);
            }

            _slots[index] = null;
        }

        resources.AddRange(_retired);
        _retired.Clear();
        // Retired resources are not counted in RetainedBytes even when they fail again.
        RetainedBytes = 0;
        DestroyAll(resources);
    }

    protected abstract T Create(int width, int height);

    protected abstract void Destroy(T resource);

    private void DestroyAll(List<T> resources)
    {
        List<Exception>? failures = null;

        foreach (var resource in resources)
        {
            if (TryDestroy(resource) is { } failure)
            {
                (failures ??= []).Add(failure);
            }
        }

        // A single failure is rethrown with its original stack; several are aggregated after every
        // resource was attempted.
        if (failures is { Count: 1 })
        {
            ExceptionDispatchInfo.Capture(failures[0]).Throw();
        }

        if (failures is not null)
        {
            throw new AggregateException(failures);
        }
    }

    private Exception? TryDestroy(T resource)
    {
        try
        {
            Destroy(resource);
            return null;
        }
        catch (Exception ex)
        {
            DestroyFailures++;
            // Retained rather than orphaned off the pool's books, and drained again by
            // Dispose, so a transient release failure cannot strand the device.
            _retired.Add(resource);
            DiagnosticsLogger.Warn(
                GetType().Name,
                $"Pooled resource release failed; kept for retry ({_retired.Count} pending): {ex.Message}");
            return ex;
        }
    }

    private static int Extent(int requested, int maxExtent)
    {
        // Rounds up to a multiple of 256 in long arithmetic, clamped to int.MaxValue; e.g. 1000
        // becomes 1024.
        int aligned = (int)Math.Min(
            int.MaxValue,
            (requested + (long)Granularity - 1) / Granularity * Granularity);
        // The limit never cuts below the request or below one granule; e.g. request 1000 with
        // limit 1010 gives 1010, with limit 0 gives 1024.
        return Math.Max(requested, Math.Min(aligned, Math.Max(maxExtent, Granularity)));
    }

    private long RetainedPixels()
    {
        long pixels = 0;

        foreach (var slot in _slots)
        {
            pixels += slot?.Pixels ?? 0;
        }

        return pixels;
    }

    private T Collapse(int width, int height, int requestWidth, int requestHeight)
    {
        // Created before any slot is cleared, so a creation failure leaves the pool unchanged.
        var resource = CreateCounted(width, height);

        var slot = new Slot(resource, width, height, Stopwatch.GetTimestamp());
        slot.Note(requestWidth, requestHeight);

        var replaced = new List<T>(MaxSlots);

        for (int index = 0; index < _slots.Length; index++)
        {
            var old = _slots[index];
            if (old is not null)
            {
                replaced.Add(old.Resource);
                // The merged slot inherits every predecessor's peak so the next trim does not
                // undercount their demand.
                slot.Note(old.PeakWidth, old.PeakHeight);
            }

            _slots[index] = null;
        }

        _slots[0] = slot;
        // Only slot 0 remains after collapse.
        RetainedBytes = _slots[0]!.Pixels * _bytesPerPixel;
        Replacements += replaced.Count;
        DestroyAll(replaced);
        return resource;
    }

    private T Replace(int index, int width, int height, int requestWidth, int requestHeight)
    {
        // The new resource exists before the predecessor is destroyed, so a failed create keeps
        // the old slot.
        var resource = CreateCounted(width, height);
        var replaced = _slots[index];

        var slot = new Slot(resource, width, height, Stopwatch.GetTimestamp());
        slot.Note(requestWidth, requestHeight);
        if (replaced is not null)
        {
            // The successor inherits the predecessor's settled requirement so its own
            // resolution window re-measures before any trim.
            slot.Note(replaced.PeakWidth, replaced.PeakHeight);
        }

        _slots[index] = slot;
        RetainedBytes = RetainedPixels() * _bytesPerPixel;

        if (replaced is not null)
        {
            Replacements++;

            if (TryDestroy(replaced.Resource) is { } releaseFailure)
            {
                // The new resource is already installed; the throw reports the leaked predecessor,
                // which stays in the retired list.
                ExceptionDispatchInfo.Capture(releaseFailure).Throw();
            }
        }

        return resource;
    }

    private T CreateCounted(int width, int height)
    {
        var resource = Create(width, height);
        Allocations++;
        return resource;
    }

    /// <summary>
    /// Releases idle slots. The measured peak is the largest request the slot served within
    /// its window rather than the rect of the latest render: concurrent panels share the
    /// slot, so a slot is reclaimed only when its window carried no render at all or its
    /// peak needs less than half of its pixels.
    /// </summary>
    internal int TrimIdle(long now, long window)
    {
        static int Round(int extent)
        {
            return extent <= 0
                ? 0
                : (extent + Granularity - 1) / Granularity * Granularity;
        }

        if (_disposed)
        {
            return 0;
        }

        int trimmed = 0;

        for (int index = 0; index < _slots.Length; index++)
        {
            var slot = _slots[index];
            if (slot is null || now - slot.WindowStart < window)
            {
                continue;
            }

            long requiredPixels = (long)Round(slot.PeakWidth) * Round(slot.PeakHeight);
            // A zero peak means the window carried no render at all.
            bool firstWindow = slot.PeakWidth == 0;

            // E.g. a 2048×2048 slot whose peak rounds to 1024×1024 needs 1,048,576 pixels;
            // 4,194,304 exceeds twice that, so it is released.
            if (!firstWindow && slot.Pixels <= requiredPixels * 2)
            {
                // Used but not wasteful: a texture the resolution is not abandoning is
                // never released however rarely a measurement dips below it.
                slot.Restart(now);
                continue;
            }

            _slots[index] = null;
            trimmed++;
            IdleTrims++;

            // A release failure is kept in the retired list rather than rethrown, so trimming
            // continues with the other slots.
            TryDestroy(slot.Resource);
        }

        if (trimmed != 0)
        {
            RetainedBytes = RetainedPixels() * _bytesPerPixel;
        }

        return trimmed;
    }

    internal int RetiredCount => _retired.Count;

    internal long DestroyFailures { get; private set; }

    /// <summary>Slots released by <see cref="TrimIdle"/> over the pool's lifetime.</summary>
    internal long IdleTrims { get; private set; }

    private sealed class Slot(T resource, int width, int height, long windowStart)
    {
        public T Resource { get; } = resource;
        public int Width { get; } = width;
        public int Height { get; } = height;
        public long Pixels => (long)Width * Height;
        public long WindowStart { get; private set; } = windowStart;
        public int PeakWidth { get; private set; }
        public int PeakHeight { get; private set; }

        public void Note(int width, int height)
        {
            // Width and height peaks are tracked separately, so the peak may be a shape no single
            // request had.
            PeakWidth = Math.Max(PeakWidth, width);
            PeakHeight = Math.Max(PeakHeight, height);
        }

        public void Restart(long now)
        {
            WindowStart = now;
            PeakWidth = 0;
            PeakHeight = 0;
        }
    }
}
