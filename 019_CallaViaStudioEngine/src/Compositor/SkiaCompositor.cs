/*
 * Holds two per-id caches of rendered content. Each cache keeps a running byte total and, per
 * entry, the frame stamp of its last use, so a caller can evict by asking TryGetLeastRecentlyUsed
 * for the oldest entry and then calling Invalidate. SourceTextureCache guards every member with a
 * lock and disposes a replaced image only after releasing it. CanvasPictureCache takes no lock and
 * counts a hit only when owner, content key, sizes and origin all match. The exception type
 * carries a compositor together with its initialization failure and its cleanup failure.
 */
using System.Numerics;
using CallaVia.Studio.Domain;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Engine.Output;
using CallaVia.Studio.Engine.SceneGraph;
using SkiaSharp;
using Serilog;

namespace CallaVia.Studio.Engine.Compositor;

/// <summary>
/// Carries the compositor in QuarantinedCompositor and keeps both failures; the inner exceptions
/// list the initialization failure first and the cleanup failure second.
/// </summary>
internal sealed class SkiaCompositorInitializationException : AggregateException
{
    internal SkiaCompositorInitializationException(
        SkiaGpuCompositor compositor,
        Exception initializationFailure,
        Exception? cleanupFailure) : base([initializationFailure, cleanupFailure!])
    {
        QuarantinedCompositor = compositor;
        CleanupFailure = cleanupFailure;
    }

    internal SkiaGpuCompositor QuarantinedCompositor { get; }
    internal Exception? CleanupFailure { get; }
}

internal sealed class SourceTextureCache : IDisposable
{
    /// <summary>
    /// Keyed by source id; each entry owns its SKImage, which is disposed when the entry is
    /// replaced or invalidated, or when the cache is disposed.
    /// </summary>
    private readonly Dictionary<int, CacheEntry> _cache = [];
    private readonly Lock _lock = new();
    /// <summary>
    /// Sum of Bytes over all entries; it changes only under _lock, in step with the dictionary.
    /// </summary>
    private long _retainedBytes;

    public long RetainedBytes { get { using (_lock.EnterScope()) return _retainedBytes; } }
    public bool Contains(int sourceId)
    {
        using (_lock.EnterScope()) return _cache.ContainsKey(sourceId);
    }

    public int Count
    {
        get
        {
            using (_lock.EnterScope()) return _cache.Count;
        }
    }

    /// <summary>
    /// Returns the cached image only when its stored version equals currentVersion; a miss or a
    /// stale version returns null and leaves the entry in place. The ref into the dictionary slot
    /// lets a hit update LastUsedFrame in place, because CacheEntry is a struct and a copy would
    /// lose the stamp. The returned image stays owned by the cache.
    /// </summary>
    public SKImage? TryGetCached(int sourceId, long currentVersion, long frameStamp)
    {
        using (_lock.EnterScope())
        {
            ref var entry = ref System.Runtime.InteropServices.CollectionsMarshal.GetValueRefOrNullRef(_cache, sourceId);
            if (System.Runtime.CompilerServices.Unsafe.IsNullRef(ref entry) || entry.FrameVersion != currentVersion) return null;
            entry.LastUsedFrame = frameStamp;
            return entry.Image;
        }
    }

    /// <summary>
    /// Takes ownership of image and replaces any earlier entry for sourceId, moving the byte total
    /// by the difference. The size is the image's pixel bytes plus unsharedBytes; for example, a
    /// 1920x1080 Bgra8888 image at 4 bytes per pixel counts 8,294,400 bytes before unsharedBytes is
    /// added.
    /// </summary>
    public void UpdateCache(int sourceId, SKImage image, long frameVersion, long frameStamp, long unsharedBytes = 0)
    {
        var bytes = image.Info.BytesSize64 + unsharedBytes;
        SKImage? old = null;
        using (_lock.EnterScope())
        {
            if (_cache.TryGetValue(sourceId, out var previous))
            {
                old = previous.Image;
                _retainedBytes -= previous.Bytes;
            }
            _cache[sourceId] = new CacheEntry { Image = image, FrameVersion = frameVersion, Bytes = bytes, LastUsedFrame = frameStamp };
            _retainedBytes += bytes;
        }
        // The replaced image is disposed after the lock is released, so disposal work never runs
        // while other threads wait on the cache.
        old?.Dispose();
    }

    public void Invalidate(int sourceId)
    {
        SKImage? old = null;
        using (_lock.EnterScope())
        {
            // Removing an id that is not cached does nothing.
            if (_cache.Remove(sourceId, out var previous)) { old = previous.Image; _retainedBytes -= previous.Bytes; }
        }
        old?.Dispose();
    }

    /// <summary>Exposes the single least-recently-used entry for byte eviction without holding the lock while the caller disposes.</summary>
    public bool TryGetLeastRecentlyUsed(out int sourceId, out long lastUsedFrame)
    {
        using (_lock.EnterScope())
        {
            sourceId = 0;
            lastUsedFrame = long.MaxValue;
            // Linear scan over all entries; the strict less-than test keeps the first entry met in
            // enumeration order when stamps tie.
            foreach (var (candidateId, entry) in _cache)
            {
                if (entry.LastUsedFrame >= lastUsedFrame) continue;
                sourceId = candidateId;
                lastUsedFrame = entry.LastUsedFrame;
            }
            // On an empty cache this returns false, with sourceId 0 and lastUsedFrame
            // long.MaxValue, so callers must check the result before evicting.
            return _cache.Count > 0;
        }
    }

    public void Dispose()
    {
        using (_lock.EnterScope())
        {
            foreach (var e in _cache.Values) e.Image?.Dispose();
            _cache.Clear();
            _retainedBytes = 0;
        }
    }

    private struct CacheEntry { public SKImage? Image; public long FrameVersion; public long Bytes; public long LastUsedFrame; }
}

/// <summary>LRU cache for recorded vector pictures, reused across frames until the caller invalidates the entry.</summary>
internal sealed class CanvasPictureCache : IDisposable
{
    private readonly Dictionary<int, CacheEntry> _cache = [];
    private long _retainedBytes;

    /// <summary>
    /// No member of this cache takes a lock.
    /// </summary>
    public long RetainedBytes => _retainedBytes;
    public bool Contains(int itemId) => _cache.ContainsKey(itemId);
    public int Count => _cache.Count;

    /// <summary>
    /// A hit needs an entry whose recorded owner passes CanvasContentOwnership.IsSameRecordingOwner
    /// against owner, and whose content key, scene size, content size and origin all equal the
    /// arguments. Any mismatch returns null and leaves the entry in place.
    /// </summary>
    public SKPicture? TryGet(
        int itemId,
        IDirectCanvasRenderer owner,
        in CanvasContentKey contentKey,
        Size2D sceneSize,
        Size2D contentSize,
        SKPoint contentOrigin,
        long frameStamp)
    {
        ref var entry = ref System.Runtime.InteropServices.CollectionsMarshal.GetValueRefOrNullRef(_cache, itemId);
        if (System.Runtime.CompilerServices.Unsafe.IsNullRef(ref entry) ||
            !CanvasContentOwnership.IsSameRecordingOwner(entry.Owner, owner) ||
            entry.ContentKey != contentKey || entry.SceneSize != sceneSize ||
            entry.ContentSize != contentSize || entry.ContentOrigin != contentOrigin)
        {
            return null;
        }

        // Stamped through the ref, so the struct in the dictionary slot is updated rather than a
        // copy.
        entry.LastUsedFrame = frameStamp;
        return entry.Picture;
    }

    public void Update(
        int itemId,
        SKPicture picture,
        IDirectCanvasRenderer owner,
        in CanvasContentKey contentKey,
        Size2D sceneSize,
        Size2D contentSize,
        SKPoint contentOrigin,
        long frameStamp)
    {
        // The retained size adds the owner's RecordedContentBytes to the picture's approximate
        // size, counting a negative value as zero.
        var bytes = picture.ApproximateBytesUsed + Math.Max(0, owner.RecordedContentBytes);
        if (_cache.TryGetValue(itemId, out var previous))
        {
            previous.Picture?.Dispose();
            _retainedBytes -= previous.Bytes;
        }
        // When no earlier entry exists, previous is the default CacheEntry, so Capture receives a
        // default owner.
        _cache[itemId] = new CacheEntry
        {
            Picture = picture,
            Owner = CanvasContentOwner.Capture(owner, previous.Owner),
            ContentKey = contentKey,
            SceneSize = sceneSize,
            ContentSize = contentSize,
            ContentOrigin = contentOrigin,
            Bytes = bytes,
            LastUsedFrame = frameStamp
        };
        _retainedBytes += bytes;
    }

    public void Invalidate(int itemId)
    {
        if (_cache.Remove(itemId, out var previous))
        {
            previous.Picture?.Dispose();
            _retainedBytes -= previous.Bytes;
        }
    }

    /// <summary>
    /// Uses the same scan, tie rule and empty-cache result as
    /// SourceTextureCache.TryGetLeastRecentlyUsed.
    /// </summary>
    public bool TryGetLeastRecentlyUsed(out int itemId, out long lastUsedFrame)
    {
        itemId = 0;
        lastUsedFrame = long.MaxValue;
        foreach (var (candidateId, entry) in _cache)
        {
            if (entry.LastUsedFrame >= lastUsedFrame) continue;
            itemId = candidateId;
            lastUsedFrame = entry.LastUsedFrame;
        }

        return _cache.Count > 0;
    }

    public void Dispose()
    {
        foreach (var entry in _cache.Values) entry.Picture?.Dispose();
        _cache.Clear();
        _retainedBytes = 0;
    }

    private struct CacheEntry
    {
        public SKPicture? Picture;
        public CanvasContentOwner Owner;
        public CanvasContentKey ContentKey;
        public Size2D SceneSize;
        public Size2D ContentSize;
        public SKPoint ContentOrigin;
        public long Bytes;
        public long LastUsedFrame;
    }
}
