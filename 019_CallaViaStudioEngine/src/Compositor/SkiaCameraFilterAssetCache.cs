/*
 * Shares uploaded RGBA images for LUT atlases, mask overlays and image backgrounds. Each source
 * object, compared by reference, maps to one entry with a reader count, and every Acquire returns
 * its own Lease. The first Acquire uploads the pixels, as a GPU texture when a context was given
 * or as a CPU image otherwise. Later calls only raise the count, and disposing the last lease
 * removes and disposes the entry. All calls are checked against one render thread and tied to the
 * construction context.
 */
using SkiaSharp;
using CallaVia.Studio.Camera.Backgrounds;
using CallaVia.Studio.Camera.Shaders;

namespace CallaVia.Studio.Engine.Compositor;

internal sealed class SkiaCameraFilterAssetCache : IDisposable
{
    private readonly GRContext? _context;
    private readonly CompositorRenderAccess _renderAccess;
    private readonly SKColorSpace _colorSpace;
    /// <summary>
    /// Reference equality means two data objects with equal content still get separate entries.
    /// </summary>
    private readonly Dictionary<object, Entry> _entries = new(
        ReferenceEqualityComparer.Instance);
    private bool _disposed;

    /// <summary>
    /// Both counters only grow; GpuUploadCount counts only entries created while a context is
    /// present.
    /// </summary>
    internal long ImageCreationCount { get; private set; }
    internal long GpuUploadCount { get; private set; }
    internal int LiveAssetCount => _entries.Count;

    internal SkiaCameraFilterAssetCache(
        GRContext? context,
        CompositorRenderAccess? renderAccess = null)
    {
        _context = context;
        // With no access object given, the constructing thread becomes the only allowed thread.
        _renderAccess = renderAccess ?? CompositorRenderAccess.ForCurrentThread();
        _renderAccess.VerifyAccess();
        _colorSpace = SKColorSpace.CreateSrgb() ??
            throw new InvalidOperationException(
                "Cannot create the shared camera asset color space.");
    }

    /// <summary>
    /// Also guards every Acquire and Lease.Image, so using the cache from a wrong thread or after
    /// disposal throws there. A null context matches only a cache built without one.
    /// </summary>
    internal void ValidateContext(GRContext? context)
    {
        EnsureThread();
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (!ReferenceEquals(context, _context))
            throw new ArgumentException(
                "Camera assets and filter targets must belong to the same GPU context.",
                nameof(context));
    }

    internal Lease Acquire(CubeLutData lut)
    {
        ArgumentNullException.ThrowIfNull(lut);
        // Example: LutSize 33 with 6×6 tiles gives 36 tiles, enough for 33, and requires a 198×198
        // atlas. The long casts keep the products from overflowing.
        if (lut.LutSize < 2 || lut.TilesX < 1 || lut.TilesY < 1 ||
            (long)lut.TilesX * lut.TilesY < lut.LutSize ||
            (long)lut.LutSize * lut.TilesX != lut.ImgWidth ||
            (long)lut.LutSize * lut.TilesY != lut.ImgHeight)
            throw new ArgumentException(
                "LUT atlas geometry is inconsistent.", nameof(lut));
        return Acquire(lut, lut.RawRgba, lut.ImgWidth, lut.ImgHeight);
    }

    internal Lease Acquire(MaskOverlayData overlay)
    {
        ArgumentNullException.ThrowIfNull(overlay);
        return Acquire(overlay, overlay.RawRgba, overlay.Width, overlay.Height);
    }

    /// <summary>
    /// Other background modes have no pixel buffer to share.
    /// </summary>
    internal Lease Acquire(CameraBackgroundSnapshot background)
    {
        ArgumentNullException.ThrowIfNull(background);
        if (background.Mode != CameraBackgroundMode.Image)
            throw new ArgumentException(
                "Only image backgrounds have a shared pixel asset.",
                nameof(background));
        return Acquire(
            background,
            background.RgbaPixels.Span,
            background.Width,
            background.Height);
    }

    private Lease Acquire(
        object identity,
        ReadOnlySpan<byte> rgba,
        int width,
        int height)
    {
        ValidateContext(_context);
        // The checked increment runs before the lease exists, so an overflow throws with the count
        // unchanged.
        if (_entries.TryGetValue(identity, out Entry? existing))
        {
            int readers = checked(existing.Readers + 1);
            var sharedLease = new Lease(this, existing);
            existing.Readers = readers;
            return sharedLease;
        }
        // If anything after the upload throws, the image is disposed and the map is left
        // untouched.
        SKImage image = Upload(rgba, width, height);
        try
        {
            var entry = new Entry(identity, image);
            var newLease = new Lease(this, entry);
            _entries.Add(identity, entry);
            ImageCreationCount++;
            if (_context is not null) GpuUploadCount++;
            return newLease;
        }
        catch
        {
            image.Dispose();
            throw;
        }
    }

    private SKImage Upload(ReadOnlySpan<byte> rgba, int width, int height)
    {
        // Example: a 2×2 asset needs exactly 16 bytes. The int.MaxValue / 4 bound keeps width ×
        // height × 4 within int.
        if (width <= 0 || height <= 0 ||
            (long)width * height > int.MaxValue / 4 ||
            (long)width * height * 4 != rgba.Length)
            throw new ArgumentException(
                "Camera filter asset bytes do not match its RGBA dimensions.",
                nameof(rgba));
        if (_context is not null &&
            (width > _context.MaxTextureSize || height > _context.MaxTextureSize))
            throw new NotSupportedException(
                $"Camera filter asset {width}x{height} exceeds GPU texture limits.");
        // The bytes are copied as premultiplied sRGB RGBA using the shared colour space.
        SKImage image = SKImage.FromPixelCopy(
            new SKImageInfo(width, height, SKColorType.Rgba8888,
                SKAlphaType.Premul, _colorSpace), rgba) ??
            throw new InvalidOperationException(
                "Cannot copy camera filter asset pixels.");
        if (_context is not null)
        {
            try
            {
                // The CPU copy is disposed in finally whether or not the upload succeeds. A result
                // that is not texture-backed is treated as a failure.
                SKImage? texture = image.ToTextureImage(_context,
                    mipmapped: false, budgeted: true);
                if (texture?.IsTextureBacked == true) return texture;
                texture?.Dispose();
                throw new InvalidOperationException(
                    "Cannot upload camera filter asset into its GPU context.");
            }
            finally { image.Dispose(); }
        }
        return image;
    }

    /// <summary>
    /// Release after Dispose is ignored because Dispose already freed every entry. A lease whose
    /// entry is no longer the one in the map throws.
    /// </summary>
    private void Release(Entry entry)
    {
        EnsureThread();
        if (_disposed) return;
        if (entry.Readers <= 0 ||
            !_entries.TryGetValue(entry.Identity, out Entry? owned) ||
            !ReferenceEquals(owned, entry))
            throw new InvalidOperationException(
                "Camera asset lease does not match its live cache entry.");
        // Example: with two leases, the first Dispose drops the count to 1 and the second removes
        // and disposes the entry.
        entry.Readers = checked(entry.Readers - 1);
        if (entry.Readers != 0) return;
        _entries.Remove(entry.Identity);
        entry.Dispose();
    }

    internal void EnsureThread() => _renderAccess.VerifyAccess();

    /// <summary>
    /// The thread check runs before the disposed check, so a repeated Dispose from another thread
    /// still throws.
    /// </summary>
    public void Dispose()
    {
        EnsureThread();
        if (_disposed) return;
        _disposed = true;
        foreach (Entry entry in _entries.Values) entry.Dispose();
        _entries.Clear();
        _colorSpace.Dispose();
    }

    internal sealed class Entry(object identity, SKImage image) : IDisposable
    {
        internal readonly object Identity = identity;
        internal readonly SKImage Image = image;
        /// <summary>
        /// Starts at 1 for the lease that created the entry.
        /// </summary>
        internal int Readers = 1;

        public void Dispose() => Image.Dispose();
    }

    internal sealed class Lease : IDisposable
    {
        private SkiaCameraFilterAssetCache? _owner;
        private Entry? _entry;

        internal Lease(SkiaCameraFilterAssetCache owner, Entry entry)
        {
            _owner = owner;
            _entry = entry;
        }

        /// <summary>
        /// Throws after the lease is disposed, on the wrong thread, or once the cache is disposed.
        /// </summary>
        internal SKImage Image
        {
            get
            {
                ObjectDisposedException.ThrowIf(_owner is null, this);
                _owner.ValidateContext(_owner._context);
                return _entry!.Image;
            }
        }

        /// <summary>
        /// A second Dispose does nothing. If Release throws, the owner is kept, so a later Dispose
        /// tries again.
        /// </summary>
        public void Dispose()
        {
            if (_owner is null) return;
            _owner.Release(_entry!);
            _owner = null;
            _entry = null;
        }
    }
}
