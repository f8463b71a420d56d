/*
 * Keeps a cache of Direct3D 11 surface sets keyed by exact width and height. Each set holds a
 * fixed number of textures, and each texture has a render-target view and a shader-resource view.
 * GetOrCreate returns the cached set for a size and refreshes its use stamp. On a miss it evicts
 * least-recently-used sets until both the set-count and byte budgets leave room, then builds a new
 * set. Partial resources from a failed build are released before returning null or rethrowing.
 */
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace CallaVia.Studio.Engine.Windows.Components;

internal sealed class D3D11RenderTargetPool : IDisposable
{
    private readonly D3D11CompositorDevice _device;
    private readonly string _owner;
    /// <summary>
    /// Sizes must match exactly, so a 1920x1080 request never reuses a 1920x1088 set.
    /// </summary>
    private readonly Dictionary<(int Width, int Height), Entry> _entries = [];
    private readonly int _surfacesPerSet;
    private readonly int _maxSets;
    private readonly long _maxBytes;
    private readonly Format _format;
    private readonly int _bytesPerPixel;
    /// <summary>
    /// Advanced on every valid GetOrCreate call, so each set's stamp is unique and a lower stamp
    /// means it was used less recently.
    /// </summary>
    private long _stamp;
    /// <summary>
    /// Sum of SizeBytes over cached sets. Eviction subtracts from it and Dispose resets it to zero.
    /// </summary>
    private long _allocatedBytes;
    private long _setCreationCount;
    private long _textureCreationCount;
    private long _evictionCount;
    private bool _disposed;

    internal D3D11RenderTargetPool(
        D3D11CompositorDevice device,
        string owner,
        int surfacesPerSet,
        int maxSets,
        long maxBytes,
        Format format = Format.B8G8R8A8_UNorm)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentException.ThrowIfNullOrWhiteSpace(owner);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(surfacesPerSet);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maxSets);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maxBytes);
        if (format is not Format.R16G16B16A16_Float and not Format.B8G8R8A8_UNorm)
            throw new ArgumentOutOfRangeException(nameof(format));

        _device = device;
        _owner = owner;
        _surfacesPerSet = surfacesPerSet;
        _maxSets = maxSets;
        _maxBytes = maxBytes;
        _format = format;
        // R16G16B16A16_Float stores four 2-byte channels (8 bytes per pixel), and B8G8R8A8_UNorm
        // stores four 1-byte channels (4 bytes per pixel).
        _bytesPerPixel = format == Format.R16G16B16A16_Float ? 8 : 4;
    }

    internal int Count => _entries.Count;
    internal long AllocatedBytes => _allocatedBytes;
    internal long SetCreationCount => _setCreationCount;
    internal long TextureCreationCount => _textureCreationCount;
    internal long EvictionCount => _evictionCount;

    internal Entry? GetOrCreate(int width, int height)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (width <= 0 || height <= 0)
            return null;

        // The stamp advances before the lookup, so hits and misses both take a fresh value.
        // Checked arithmetic throws instead of wrapping to a smaller, older-looking stamp.
        var stamp = checked(++_stamp);
        var key = (width, height);
        if (_entries.TryGetValue(key, out var entry))
        {
            entry.LastUsedStamp = stamp;
            return entry;
        }

        var rawDevice = _device.RawDevice;
        // With no raw device a miss returns null and leaves the cache untouched, but hits above
        // are still served.
        if (rawDevice is null)
            return null;

        long sizeBytes;
        try
        {
            // Size of the whole set. For example, 1920x1080 at 4 bytes with 3 surfaces gives
            // 24,883,200 bytes. An overflowing size returns null instead of throwing.
            sizeBytes = checked((long)width * height * _bytesPerPixel * _surfacesPerSet);
        }
        catch (OverflowException)
        {
            return null;
        }

        // Eviction runs before creation, so sets may already be released even if creation then
        // fails.
        EvictUntilFits(sizeBytes);
        var created = TryCreateEntry(rawDevice, width, height, sizeBytes);
        if (created is null)
            return null;

        created.LastUsedStamp = stamp;
        try
        {
            _entries.Add(key, created);
            _allocatedBytes = checked(_allocatedBytes + sizeBytes);
            _setCreationCount++;
        }
        catch
        {
            // If recording the new set fails, it is dropped from the map and its GPU resources
            // freed before the exception propagates.
            _entries.Remove(key);
            created.Dispose();
            throw;
        }
        return created;
    }

    private Entry? TryCreateEntry(
        ID3D11Device rawDevice,
        int width,
        int height,
        long sizeBytes)
    {
        var textures = new ID3D11Texture2D[_surfacesPerSet];
        var renderTargetViews = new ID3D11RenderTargetView[_surfacesPerSet];
        var shaderResourceViews = new ID3D11ShaderResourceView[_surfacesPerSet];
        try
        {
            for (var i = 0; i < _surfacesPerSet; i++)
            {
                // One mip level, one sample, and default usage. Binding as both render target and
                // shader resource lets a pass draw into a surface and sample it later.
                var texture = rawDevice.CreateTexture2D(new Texture2DDescription
                {
                    Width = (uint)width,
                    Height = (uint)height,
                    MipLevels = 1,
                    ArraySize = 1,
                    Format = _format,
                    SampleDescription = new SampleDescription(1, 0),
                    Usage = ResourceUsage.Default,
                    BindFlags = BindFlags.RenderTarget | BindFlags.ShaderResource
                });
                if (texture == null)
                {
                    // A null resource ends the build. Everything created so far is released and
                    // the caller gets null.
                    DisposePartial(textures, renderTargetViews, shaderResourceViews);
                    return null;
                }

                textures[i] = texture;
                _textureCreationCount++;

                var renderTargetView = rawDevice.CreateRenderTargetView(
                    texture,
                    null);
                if (renderTargetView == null)
                {
                    DisposePartial(textures, renderTargetViews, shaderResourceViews);
                    return null;
                }

                renderTargetViews[i] = renderTargetView;

                var shaderResourceView = rawDevice.CreateShaderResourceView(
                    texture,
                    null);
                if (shaderResourceView == null)
                {
                    DisposePartial(textures, renderTargetViews, shaderResourceViews);
                    return null;
                }

                shaderResourceViews[i] = shaderResourceView;
            }

            return new Entry(width, height, sizeBytes, textures, renderTargetViews, shaderResourceViews);
        }
        catch
        {
            // A throwing device call also releases the partial arrays before the exception
            // continues.
            DisposePartial(textures, renderTargetViews, shaderResourceViews);
            throw;
        }
    }

    private void EvictUntilFits(long requestedBytes)
    {
        // Evicts while the set limit is reached or the request exceeds the remaining budget.
        // Math.Min clamps that remaining budget at zero. Example: with a 100 MB budget and 80 MB
        // allocated, a 30 MB request exceeds the 20 MB left and forces eviction. The loop stops
        // once the map is empty, so an oversized set is still created alone.
        while (_entries.Count > 0 &&
            (_entries.Count >= _maxSets || requestedBytes > _maxBytes - Math.Min(_allocatedBytes, _maxBytes)))
            EvictLru();
    }

    private void EvictLru()
    {
        // Linear scan for the smallest stamp, which is the least recently used set.
        var key = default((int Width, int Height));
        Entry? victim = null;
        foreach (var candidate in _entries)
        {
            if (victim is null || candidate.Value.LastUsedStamp < victim.LastUsedStamp)
            {
                key = candidate.Key;
                victim = candidate.Value;
            }
        }

        if (victim is null || !_entries.Remove(key))
            return;

        _allocatedBytes -= victim.SizeBytes;
        _evictionCount++;
        victim.Dispose();
    }

    private static void DisposePartial(
        ID3D11Texture2D[] textures,
        ID3D11RenderTargetView[] renderTargetViews,
        ID3D11ShaderResourceView[] shaderResourceViews)
    {
        // All three arrays have the same length, and unfilled slots are null.
        for (var i = 0; i < textures.Length; i++)
        {
            shaderResourceViews[i]?.Dispose();
            renderTargetViews[i]?.Dispose();
            textures[i]?.Dispose();
        }
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        // Sets are released even if callers still hold Entry references, and later GetOrCreate
        // calls throw ObjectDisposedException.
        foreach (var entry in _entries.Values)
            entry.Dispose();
        _entries.Clear();
        _allocatedBytes = 0;
    }

    /// <summary>
    /// One cached set. Index i in the three arrays refers to the same texture and its two views.
    /// </summary>
    internal sealed class Entry : IDisposable
    {
        internal Entry(
            int width,
            int height,
            long sizeBytes,
            ID3D11Texture2D[] textures,
            ID3D11RenderTargetView[] renderTargetViews,
            ID3D11ShaderResourceView[] shaderResourceViews)
        {
            Width = width;
            Height = height;
            SizeBytes = sizeBytes;
            Textures = textures;
            RenderTargetViews = renderTargetViews;
            ShaderResourceViews = shaderResourceViews;
        }

        internal int Width { get; }
        internal int Height { get; }
        internal long SizeBytes { get; }
        internal ID3D11Texture2D[] Textures { get; }
        internal ID3D11RenderTargetView[] RenderTargetViews { get; }
        internal ID3D11ShaderResourceView[] ShaderResourceViews { get; }
        /// <summary>
        /// A plain field written by the pool on creation and on every hit, and compared during
        /// eviction.
        /// </summary>
        internal long LastUsedStamp;

        public void Dispose()
        {
            for (var i = 0; i < Textures.Length; i++)
            {
                // Each texture's views are released before the texture itself.
                ShaderResourceViews[i]?.Dispose();
                RenderTargetViews[i]?.Dispose();
                Textures[i]?.Dispose();
            }
        }
    }
}
