/*
 * Holds validated camera background snapshots and the latest one published. Each snapshot needs a
 * positive version, a finite blur strength in [0, 1], and image data only in Image mode, sized
 * exactly width × height × 4 RGBA bytes. The store keeps one current snapshot under a lock;
 * Publish replaces it, TryGetCameraBackground reads it, and Dispose ends both.
 */
using System.Collections.Immutable;
using System.Diagnostics;
using System.Threading;

namespace CallaVia.Studio.Camera.Backgrounds;

internal static class CameraBackgroundTrace
{
    /// <summary>
    /// Calls to Write are dropped at compile time unless DEBUG_VERBOSE is defined.
    /// </summary>
    [Conditional("DEBUG_VERBOSE")]
    internal static void Write(string message)
    {
    }
}

public class CameraBackgroundSnapshot
{
    /// <summary>
    /// Protected, so instances come from the factory methods below or from subclasses; all
    /// validation happens here.
    /// </summary>
    protected CameraBackgroundSnapshot(
        long version,
        CameraBackgroundMode mode,
        byte colorR,
        byte colorG,
        byte colorB,
        byte colorA,
        float blurStrength,
        string? imageIdentity,
        int width,
        int height,
        ImmutableArray<byte> rgbaPixels)
    {
        if (version <= 0) throw new ArgumentOutOfRangeException(nameof(version));
        if (!float.IsFinite(blurStrength) || blurStrength < 0 || blurStrength > 1)
            throw new ArgumentOutOfRangeException(nameof(blurStrength));

        // Image mode needs an identity, positive dimensions and a matching buffer; every other
        // mode must leave identity null, sizes zero and pixels empty.
        if (mode == CameraBackgroundMode.Image)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(imageIdentity);
            if (width <= 0 || height <= 0) throw new ArgumentOutOfRangeException(nameof(width));

            // Checked arithmetic turns an overflowing size into OverflowException; for example
            // 1920 × 1080 needs 8,294,400 bytes, and any other length is rejected.
            var expected = checked((long)width * height * 4);
            if (rgbaPixels.IsDefault || rgbaPixels.Length != expected)
                throw new ArgumentException("RGBA buffer size does not match image dimensions.", nameof(rgbaPixels));
        }
        else if (width != 0 || height != 0 || !rgbaPixels.IsEmpty || imageIdentity != null)
        {
            throw new ArgumentException("Only image snapshots may contain image data.", nameof(rgbaPixels));
        }

        Version = version;
        Mode = mode;
        ColorR = colorR;
        ColorG = colorG;
        ColorB = colorB;
        ColorA = colorA;
        BlurStrength = blurStrength;
        ImageIdentity = imageIdentity;
        Width = width;
        Height = height;
        RgbaPixels = rgbaPixels.AsMemory();
    }

    public long Version { get; }
    public CameraBackgroundMode Mode { get; }
    public byte ColorR { get; }
    public byte ColorG { get; }
    public byte ColorB { get; }
    public byte ColorA { get; }
    public float BlurStrength { get; }
    public string? ImageIdentity { get; }
    public int Width { get; }
    public int Height { get; }
    public ReadOnlyMemory<byte> RgbaPixels { get; }

    /// <summary>
    /// Non-image factories pass zeros for unused fields and an empty buffer so the constructor's
    /// no-image-data rule holds.
    /// </summary>
    public static CameraBackgroundSnapshot Transparent(long version) =>
        new(version, CameraBackgroundMode.Transparent, 0, 0, 0, 0, 0,
            null, 0, 0, ImmutableArray<byte>.Empty);

    public static CameraBackgroundSnapshot Blur(long version, float strength) =>
        new(version, CameraBackgroundMode.Blur, 0, 0, 0, 0, strength,
            null, 0, 0, ImmutableArray<byte>.Empty);

    public static CameraBackgroundSnapshot Solid(long version, byte r, byte g, byte b, byte a) =>
        new(version, CameraBackgroundMode.Solid, r, g, b, a, 0,
            null, 0, 0, ImmutableArray<byte>.Empty);

    /// <summary>
    /// Copies the caller's array into an immutable array, so later writes to that array do not
    /// change the snapshot.
    /// </summary>
    public static CameraBackgroundSnapshot Image(
        long version, string imageIdentity, int width, int height, byte[] rgbaPixels)
    {
        ArgumentNullException.ThrowIfNull(rgbaPixels);
        return Image(version, imageIdentity, width, height,
            ImmutableArray.CreateRange(rgbaPixels));
    }

    public static CameraBackgroundSnapshot Image(
        long version, string imageIdentity, int width, int height, ImmutableArray<byte> rgbaPixels)
    {
        // A default ImmutableArray is rejected here with its own message before the constructor's
        // size check.
        if (rgbaPixels.IsDefault) throw new ArgumentException("RGBA buffer must be initialized.", nameof(rgbaPixels));
        return new CameraBackgroundSnapshot(version, CameraBackgroundMode.Image, 0, 0, 0, 0, 0,
            imageIdentity, width, height, rgbaPixels);
    }
}

/// <summary>
/// Last Publish wins; every reader gets the current instance by reference until another is
/// published.
/// </summary>
public sealed class CameraBackgroundSnapshotStore : ICameraBackgroundSource, IDisposable
{
    // One short synchronous monitor only. No user callback occurs inside the critical section.
    private readonly Lock _gate = new();
    private CameraBackgroundSnapshot? _current;
    private bool _disposed;

    public void Publish(CameraBackgroundSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        lock (_gate)
        {
            // Publishing after Dispose throws rather than dropping the snapshot.
            ObjectDisposedException.ThrowIf(_disposed, this);
            _current = snapshot;
        }
    }

    public bool TryGetCameraBackground(out CameraBackgroundSnapshot snapshot)
    {
        lock (_gate)
        {
            // Returns false both before the first Publish and after Dispose, with snapshot set to
            // null despite the non-nullable signature.
            if (_disposed || _current is null)
            {
                snapshot = null!;
                return false;
            }

            snapshot = _current;
            return true;
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            // Repeated Dispose calls return early; clearing _current drops the store's reference
            // to the last snapshot and its pixels.
            if (_disposed) return;
            _disposed = true;
            _current = null;
        }
    }
}
