/*
 * Applies enabled color-correction filters to a source texture on the GPU, drawing one full-screen
 * pass per applicable filter, with each pass reading the previous pass's output. ApplyChain writes
 * every pass into pooled ping-pong intermediates. ApplyCachedChain instead keeps one result
 * texture per source id and returns it without drawing when the source identity, input view,
 * texture scale and packed filter constants all match the last render. Retained results are
 * bounded by count and by bytes, with least-recently-used eviction, while intermediates come from
 * an SDR pool and a float HDR pool created on first use. A readback path uploads CPU RGBA pixels,
 * runs one pass and copies the result back as RGBA bytes.
 */
using System.Runtime.InteropServices;
using CallaVia.Studio.Camera.Shaders;
using CallaVia.Studio.Engine.Filters;
using CallaVia.Studio.Engine.Output;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;
namespace CallaVia.Studio.Engine.Windows.Components;

/// <summary>
/// Renders built-in engine filters with the color-correction pixel shader (GPU)
/// on the shared compositor device.
/// </summary>
public sealed class GpuFilterChain : IDisposable {
    /// <summary>
    /// GetResult evicts the least recently used entry before adding one that would exceed this
    /// count.
    /// </summary>
    const int ResultCacheCapacity = 32;
    /// <summary>
    /// A result larger than this 128 MiB budget bypasses the cache entirely; for example 3840x2160
    /// HDR at 8 bytes per pixel is 66,355,200 bytes and still fits.
    /// </summary>
    const long ResultCacheBudgetBytes = 128L * 1024 * 1024;
    /// <summary>
    /// Only filters whose descriptor id equals this value are rendered; every other filter is
    /// skipped.
    /// </summary>
    const string ColorCorrectionFilterId = "color_correction";
    // Each usable width/height needs two ping-pong buffers.
    // Retain a small set of exact-size allocations.
    const int MaxIntermediateResolutionSets = 4;
    /// <summary>
    /// The 384 MiB byte budget given to each intermediate pool, SDR and HDR alike.
    /// </summary>
    const long IntermediatePoolBudgetBytes = 3L * 128 * 1024 * 1024;

    /// <summary>
    /// Owns a one-texture pool and its entry, and records the inputs that produced the texture so
    /// ApplyCachedChain can tell a hit from a stale result.
    /// </summary>
    sealed class RetainedResult(
        D3D11RenderTargetPool pool,
        D3D11RenderTargetPool.Entry target,
        bool linearHdr) : IDisposable
    {
        internal readonly D3D11RenderTargetPool Pool = pool;
        internal readonly D3D11RenderTargetPool.Entry Target = target;
        internal readonly bool LinearHdr = linearHdr;
        // The source owner/version/generation/kind identify the input
        // this retained result was rendered from.
        internal CallaVia.Studio.Engine.SceneGraph.WeakIdentity<object> SourceOwner;
        internal long SourceVersion;
        internal long SourceGeneration;
        internal SourceKind Kind;
        internal ID3D11ShaderResourceView? Input;
        internal float TexScaleX;
        internal float TexScaleY;
        /// <summary>
        /// A value taken from _resultUseSequence; the smallest value marks the eviction victim.
        /// </summary>
        internal long LastUse;
        /// <summary>
        /// Cleared before a re-render, so a draw that fails leaves the entry unable to produce a
        /// false hit.
        /// </summary>
        internal bool Valid;
        internal CameraFilterConstants[] Parameters = Array.Empty<CameraFilterConstants>();

        /// <summary>
        /// Disposing the pool releases the target texture, so the entry must not be used after
        /// this.
        /// </summary>
        public void Dispose() {
            Valid = false;
            Input = null;
            SourceOwner = default;
            Pool.Dispose();
        }
    }
    /// <summary>
    /// The kind is compared exactly on cache lookup, so the same owner and version published
    /// through a different path is a miss.
    /// </summary>
    internal enum SourceKind { Cpu, D3D11, Canvas }
    internal readonly record struct SourcePublication(
        object Owner,
        long Version,
        long Generation = 0,
        SourceKind Kind = SourceKind.Cpu);
    /// <summary>
    /// Keyed by the caller's source id, with at most one retained result per id.
    /// </summary>
    readonly Dictionary<int, RetainedResult> _results = [];
    /// <summary>
    /// Scratch list reused on every cached call; its span is compared and then copied, so it must
    /// stay unchanged between those two steps.
    /// </summary>
    readonly List<CameraFilterConstants> _resolvedResultParameters = [];
    /// <summary>
    /// _resultBytes is the running total for retained targets, and _resultUseSequence only
    /// increases, giving each access a newer LastUse.
    /// </summary>
    long _resultBytes, _resultUseSequence;
    internal int CachedResultCount => _results.Count; internal long CachedResultBytes => _resultBytes;
    internal long ResultCacheHitCount { get; private set; }
    /// <summary>
    /// Resolves the applicable parameters, sizes the result, then either returns the retained view
    /// on an exact match or re-renders into the retained target and records the new inputs.
    /// </summary>
    internal ID3D11ShaderResourceView? ApplyCachedChain(
        int sourceId, in SourcePublication source, ID3D11ShaderResourceView input,
        int width, int height, float texScaleX, float texScaleY,
        IReadOnlyList<IFilterInstance> filters, bool linearHdr = false) {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // A null return here and below tells the caller that no filtered output exists.
        if (source.Owner is null || _device.RawDevice is null || _device.Context is null ||
            input.NativePointer == 0 || width <= 0 || height <= 0)
            return null;
        ValidateInput(input, linearHdr);
        _resolvedResultParameters.Clear();
        for (int i = 0; i < filters.Count; i++)
            if (IsApplicable(filters[i]))
                _resolvedResultParameters.Add(MapColorCorrection(filters[i]));
        // With nothing to apply, any stale result for this id is dropped instead of being left in
        // the cache.
        if (_resolvedResultParameters.Count == 0) {
            RemoveCachedResult(sourceId);
            return null;
        }
        // Computed as 4 bytes per pixel for BGRA8 and 8 for float HDR; 1920x1080 gives 8,294,400
        // or 16,588,800, and checked arithmetic throws rather than wrapping.
        long bytes = checked((long)width * height * (linearHdr ? 8 : 4));
        if (bytes > ResultCacheBudgetBytes) {
            RemoveCachedResult(sourceId);
            // The source publication/version contract remains the caller's
            // single invalidation authority; the uncached path simply does
            // not retain the transient full-size ping-pong allocation.
            return ApplyChain(input, width, height, texScaleX, texScaleY, filters, linearHdr);
        }
        var cached = GetResult(sourceId, width, height, linearHdr, bytes);
        if (cached is null) return null;
        var parameters = CollectionsMarshal.AsSpan(_resolvedResultParameters);
        // The parameter arrays are compared as raw bytes, so two floats count as equal only when
        // their bit patterns match.
        if (cached.Valid && cached.SourceOwner.Matches(source.Owner) &&
            cached.SourceVersion == source.Version &&
            cached.SourceGeneration == source.Generation &&
            cached.Kind == source.Kind &&
            ReferenceEquals(cached.Input, input) &&
            cached.TexScaleX == texScaleX && cached.TexScaleY == texScaleY &&
            MemoryMarshal.AsBytes<CameraFilterConstants>(cached.Parameters)
                .SequenceEqual(MemoryMarshal.AsBytes(parameters))) {
            ResultCacheHitCount++;
            return cached.Target.ShaderResourceViews[0];
        }
        cached.Valid = false;
        // Passing the parameter count as remaining makes the final applicable pass write into slot
        // 0 of the retained target.
        var output = ApplyChainCore(input, width, height, texScaleX, texScaleY, filters,
            linearHdr, cached.Target, parameters.Length);
        // On failure the entry stays invalid, so the next call renders again.
        if (output is null) return null;
        // The array is reallocated only when the filter count changes and is otherwise overwritten
        // in place.
        if (cached.Parameters.Length != parameters.Length)
            cached.Parameters = new CameraFilterConstants[parameters.Length];
        parameters.CopyTo(cached.Parameters);
        cached.SourceOwner = CallaVia.Studio.Engine.SceneGraph.WeakIdentity<object>
            .Capture(source.Owner, ref cached.SourceOwner);
        cached.SourceVersion = source.Version;
        cached.SourceGeneration = source.Generation;
        cached.Kind = source.Kind;
        cached.Input = input;
        cached.TexScaleX = texScaleX;
        cached.TexScaleY = texScaleY;
        cached.Valid = true;
        return output;
    }
    /// <summary>
    /// Reuses an entry only when width, height and HDR mode all match; otherwise it frees the old
    /// entry, evicts until there is room, then allocates.
    /// </summary>
    RetainedResult? GetResult(int id, int width, int height, bool linearHdr, long bytes) {
        if (_results.TryGetValue(id, out var cached)) {
            if (cached.Target.Width == width && cached.Target.Height == height &&
                cached.LinearHdr == linearHdr) {
                cached.LastUse = ++_resultUseSequence; return cached;
            }
            RemoveCachedResult(id);
        }
        // Written as a subtraction so the sum cannot overflow; with 100 MiB held and a 33 MiB
        // request, 100 > 128 - 33 = 95 forces an eviction. Because the caller guarantees bytes is
        // within the budget, the loop stops once the cache is empty.
        while (_results.Count >= ResultCacheCapacity ||
               _resultBytes > ResultCacheBudgetBytes - bytes) {
            // A strict less-than comparison keeps the first entry found among equal LastUse
            // values.
            int oldestId = 0; long oldestUse = long.MaxValue;
            foreach (var pair in _results) {
                if (pair.Value.LastUse >= oldestUse) continue;
                oldestUse = pair.Value.LastUse; oldestId = pair.Key;
            }
            RemoveCachedResult(oldestId);
        }
        // One texture per set, one set, and a budget exactly equal to this result's size, in the
        // format that matches the HDR mode.
        var pool = new D3D11RenderTargetPool(_device, "FilterResult", 1, 1, bytes,
            linearHdr ? Format.R16G16B16A16_Float : Format.B8G8R8A8_UNorm);
        try {
            var target = pool.GetOrCreate(width, height);
            // If the allocation yields no texture, nothing is added and _resultBytes is unchanged.
            if (target is null) { pool.Dispose(); return null; }
            var retained = new RetainedResult(pool, target, linearHdr)
            { LastUse = ++_resultUseSequence };
            _results.Add(id, retained); _resultBytes += bytes; return retained;
        } catch { pool.Dispose(); throw; }
    }
    /// <summary>
    /// Subtracts the entry's recorded size from the total before releasing it; an unknown id does
    /// nothing.
    /// </summary>
    internal void RemoveCachedResult(int sourceId) {
        if (!_results.Remove(sourceId, out var cached)) return;
        _resultBytes -= cached.Target.SizeBytes; cached.Dispose();
    }
    void ClearCachedResults() {
        foreach (var cached in _results.Values) cached.Dispose();
        _results.Clear(); _resultBytes = 0;
    }
    internal long ColorCorrectionPassCount { get; private set; }
    readonly D3D11CompositorDevice _device;
    readonly D3D11RenderTargetPool _intermediatePool;
    D3D11RenderTargetPool? _hdrIntermediatePool;
    /// <summary>
    /// Selects which of the two ping-pong textures the next pass writes, and is flipped after each
    /// pass.
    /// </summary>
    int _writeIdx;
    /// <summary>
    /// The texture written by the most recent pass; RunColorCorrectionReadback copies from it.
    /// </summary>
    ID3D11Texture2D? _lastOutputTex;
    /// <summary>
    /// The dynamic upload texture used by the readback path, recreated whenever _inputW or _inputH
    /// changes.
    /// </summary>
    ID3D11Texture2D? _inputTex;
    ID3D11ShaderResourceView? _inputSrv;
    int _inputW, _inputH;

    public GpuFilterChain(D3D11CompositorDevice device) {
        _device = device
            ?? throw new ArgumentNullException(nameof(device));
        // Two textures per resolution set supply the ping-pong pair.
        _intermediatePool = new D3D11RenderTargetPool(device, nameof(GpuFilterChain), 2,
            MaxIntermediateResolutionSets, IntermediatePoolBudgetBytes, Format.B8G8R8A8_UNorm);
    }
    /// <summary>
    /// These diagnostics add the HDR pool's figures only once that pool exists.
    /// </summary>
    internal long IntermediateSetCreationCount => _intermediatePool.SetCreationCount +
        (_hdrIntermediatePool?.SetCreationCount ?? 0);
    internal long IntermediateTextureCreationCount => _intermediatePool.TextureCreationCount + (_hdrIntermediatePool?.TextureCreationCount ?? 0);
    internal long IntermediateEvictionCount => _intermediatePool.EvictionCount +
        (_hdrIntermediatePool?.EvictionCount ?? 0);
    internal int CachedIntermediateResolutionCount => _intermediatePool.Count +
        (_hdrIntermediatePool?.Count ?? 0);
    internal long CachedIntermediateBytes => _intermediatePool.AllocatedBytes +
        (_hdrIntermediatePool?.AllocatedBytes ?? 0);

    public static bool HasApplicableFilters(IReadOnlyList<IFilterInstance> filters) {
        if (filters is null) return false;
        for (int i = 0; i < filters.Count; i++)
            if (IsApplicable(filters[i])) return true;
        return false;
    }

    /// <summary>Render a complete source output through the shared engine-filter
    /// pipeline into a non-retained target.</summary>
    public ID3D11ShaderResourceView? ApplyChain(ID3D11ShaderResourceView baseSrv,
        int w, int h, float baseTexScaleX, float baseTexScaleY,
        IReadOnlyList<IFilterInstance> filters, bool linearHdr = false)
        => ApplyChainCore(baseSrv, w, h, baseTexScaleX, baseTexScaleY, filters, linearHdr,
            null, 0);
    /// <summary>
    /// Here remaining counts the applicable filters still to draw. With three filters and a
    /// retained target, passes one and two write intermediates 0 then 1, and pass three writes
    /// retained slot 0. Without a retained target the &amp;&amp; short-circuits, remaining never
    /// changes, and all passes alternate through the intermediates.
    /// </summary>
    ID3D11ShaderResourceView? ApplyChainCore(ID3D11ShaderResourceView baseSrv,
        int w, int h, float baseTexScaleX, float baseTexScaleY,
        IReadOnlyList<IFilterInstance> filters, bool linearHdr,
        D3D11RenderTargetPool.Entry? retainedTarget, int remaining) {
        if (baseSrv is null || w <= 0 || h <= 0 || filters is null || filters.Count == 0)
            return null;
        ValidateInput(baseSrv, linearHdr);

        var curSrv = baseSrv;
        float curScaleX = baseTexScaleX, curScaleY = baseTexScaleY;
        int applied = 0;
        // Reset so that the first pass always writes intermediate slot 0.
        _writeIdx = 0;
        D3D11RenderTargetPool.Entry? ownedTargets = null;

        for (int i = 0; i < filters.Count; i++) {
            var f = filters[i];
            if (!IsApplicable(f)) continue;
            bool isLast = retainedTarget is not null && --remaining == 0;
            // Intermediates are fetched lazily and only once, so a single-pass cached chain never
            // touches the intermediate pool.
            var targets = isLast ? retainedTarget : ownedTargets ??= GetIntermediateTargets(w, h, linearHdr);
            if (targets is null) return null;
            var nextSrv = RenderColorCorrectionCore(
                curSrv, w, h, MapColorCorrection(f),
                targets, curScaleX, curScaleY, linearHdr,
                isLast ? 0 : null);
            if (nextSrv is null) return null;
            curSrv = nextSrv;
            // Each output fills its full w by h target, so every later pass samples it at scale 1.
            curScaleX = 1f; curScaleY = 1f;
            applied++;
        }

        // If no filter passes IsApplicable, the method returns null rather than echoing the input.
        if (applied <= 0) return null;
        return curSrv;
    }
    static bool IsApplicable(IFilterInstance filter) => filter is not null && filter.Enabled && filter.Descriptor.Id == ColorCorrectionFilterId;

    /// <summary>
    /// Contrast, saturation and gamma default to 1. ObsColorCorrection turns the values into a
    /// gamma exponent and per-channel coefficients, and CcOn = 1 switches the shader's correction
    /// on.
    /// </summary>
    static CameraFilterConstants MapColorCorrection(IFilterInstance f) {
        var colors = ObsColorCorrection.FromCallaVia(f.GetFloat("brightness"),
            f.GetFloat("contrast", 1), f.GetFloat("saturation", 1), f.GetFloat("gamma", 1),
            f.GetFloat("hue"), f.GetFloat("wb_temperature"), f.GetFloat("wb_tint"));
        return new CameraFilterConstants {
            CcOn = 1, CcGamma = colors.GammaExp,
            CcR0 = colors.R0, CcR1 = colors.R1, CcR2 = colors.R2, CcR3 = colors.R3,
            CcG0 = colors.G0, CcG1 = colors.G1, CcG2 = colors.G2, CcG3 = colors.G3,
            CcB0 = colors.B0, CcB1 = colors.B1, CcB2 = colors.B2, CcB3 = colors.B3,
        };
    }

    // ---- GPU color correction ----
    public ID3D11ShaderResourceView? RenderColorCorrection(
        ID3D11ShaderResourceView input, int w, int h,
        in CameraFilterConstants cc, float texScaleX = 1f, float texScaleY = 1f,
        bool linearHdr = false) {
        // Single-pass entry point that writes to whichever intermediate slot _writeIdx selects.
        if (_device.Context is null || input is null || w <= 0 || h <= 0) return null;
        ValidateInput(input, linearHdr);
        var targets = GetIntermediateTargets(w, h, linearHdr);
        if (targets is null) return null;
        return RenderColorCorrectionCore(input, w, h, in cc, targets,
            texScaleX, texScaleY, linearHdr);
    }
    // Ping-pong targets from the bounded intermediate pools; the HDR pool
    // is created on first use.
    D3D11RenderTargetPool.Entry? GetIntermediateTargets(
        int width, int height, bool linearHdr) {
        // SDR requests always use the pool built in the constructor; HDR requests first require an
        // HDR compositor.
        if (!linearHdr) return _intermediatePool.GetOrCreate(width, height);
        if (_device.SceneHdr10Output is null)
            throw new InvalidOperationException(
                "Linear HDR filters require an HDR compositor.");
        _hdrIntermediatePool ??= new D3D11RenderTargetPool(_device,
            nameof(GpuFilterChain), 2, MaxIntermediateResolutionSets,
            IntermediatePoolBudgetBytes, Format.R16G16B16A16_Float);
        return _hdrIntermediatePool.GetOrCreate(width, height);
    }
    /// <summary>
    /// SDR inputs are accepted without checks; HDR inputs must pass the device's linear-HDR
    /// validation and need an HDR compositor.
    /// </summary>
    void ValidateInput(ID3D11ShaderResourceView input, bool linearHdr) {
        if (!linearHdr) return;
        D3D11CompositorDevice.ValidateLinearHdrInput(input);
        if (_device.SceneHdr10Output is null)
            throw new InvalidOperationException(
                "Linear HDR filters require an HDR compositor.");
    }
    /// <summary>
    /// An explicit outputIndex pins the destination slot; a null one uses _writeIdx, which is
    /// flipped afterwards in either case.
    /// </summary>
    ID3D11ShaderResourceView? RenderColorCorrectionCore(
        ID3D11ShaderResourceView input, int w, int h,
        in CameraFilterConstants cc,
        D3D11RenderTargetPool.Entry targets,
        float texScaleX, float texScaleY, bool linearHdr,
        int? outputIndex = null) {
        var ctx = _device.Context;
        if (ctx is null) return null;
        var outIdx = outputIndex ?? _writeIdx;
        var outRtv = targets.RenderTargetViews[outIdx];
        var outSrv = targets.ShaderResourceViews[outIdx];
        var outTex = targets.Textures[outIdx];

        // Serializes setup, filter draws and immediate-context restoration.
        using (_device.EnterImmediateContextScope()) {
        // Write cc into the filter constant buffer.
        _device.WriteFilterCB(cc);

        // Bind quad geometry
        _device.BindQuadDrawState();

        // Direct GPU pass: input SRV -> output RTV
        ctx.OMSetRenderTargets(outRtv);
        ctx.RSSetViewport(0, 0, w, h);
        // The target starts as transparent black, and a null blend state makes the shader output
        // overwrite it rather than blend with it.
        ctx.ClearRenderTargetView(outRtv, new Color4(0, 0, 0, 0));
        ctx.OMSetBlendState(null);
        try {
            _device.UpdateSourceCB(0f, 0f, 1f, 1f, 1f, texScaleX, texScaleY);
            ctx.PSSetShader(linearHdr ? _device.ColorCorrectHdrPS
                : _device.ColorCorrectRgbaPS);
            ctx.PSSetShaderResource(0, input);
            // Six vertices make the two triangles of the quad bound by BindQuadDrawState.
            ctx.Draw(6, 0);
            ColorCorrectionPassCount++;
        }
        finally {
            // The input is unbound so that the same texture can be bound as a render target later,
            // since Direct3D 11 does not allow one resource to be read and written at once.
            ctx.PSSetShaderResource(0, null);
            // Restore alpha blend on the shared context for later draws.
            ctx.OMSetBlendState(_device.AlphaBlend);
        }
        // The output texture is recorded for readback before the ping-pong index flips.
        _lastOutputTex = outTex;
        _writeIdx ^= 1;

        return outSrv;
        } // immediate-context scope
    }

    // ---- GPU readback test support ----
    public unsafe bool RunColorCorrectionReadback(
        nint rgbaPtr, int w, int h, in CameraFilterConstants cc, byte[] rgbaOut) {
        var device = _device.RawDevice;
        var ctx = _device.Context;
        if (device is null || ctx is null || rgbaPtr == IntPtr.Zero || w <= 0 || h <= 0
            || rgbaOut.Length < w * h * 4) return false;
        EnsureInputTex(rgbaPtr, w, h);
        if (_inputSrv is null) return false;
        _writeIdx = 0;
        if (RenderColorCorrection(_inputSrv, w, h, in cc) is null || _lastOutputTex is null)
            return false;

        // Unbind the immediate context's current RTV before copying and mapping.
        ctx.OMSetRenderTargets((ID3D11RenderTargetView?)null);
        // Readback
        using var staging = device.CreateTexture2D(new Texture2DDescription {
            Width = (uint)w, Height = (uint)h, MipLevels = 1, ArraySize = 1,
            Format = Format.B8G8R8A8_UNorm, SampleDescription = new SampleDescription(1, 0),
            Usage = ResourceUsage.Staging, CPUAccessFlags = CpuAccessFlags.Read,
        });
        ctx.CopyResource(staging, _lastOutputTex);
        var mapped = ctx.Map(staging, 0, MapMode.Read, 0);
        if (mapped.DataPointer == IntPtr.Zero || mapped.RowPitch == 0) {
            ctx.Unmap(staging, 0);
            return false;
        }
        try {
            var src = (byte*)mapped.DataPointer;
            for (int y = 0; y < h; y++) {
                // RowPitch may be larger than w*4 because of padding, so each row is addressed by
                // the pitch rather than by the width.
                var row = src + (nint)y * (nint)mapped.RowPitch;
                for (int x = 0; x < w; x++) {
                    int o = (y * w + x) * 4;
                    // The output is stored as BGRA, so channels 0 and 2 swap to give RGBA.
                    rgbaOut[o + 0] = row[x * 4 + 2]; // R
                    rgbaOut[o + 1] = row[x * 4 + 1]; // G
                    rgbaOut[o + 2] = row[x * 4 + 0]; // B
                    rgbaOut[o + 3] = row[x * 4 + 3]; // A
                }
            }
        }
        finally { ctx.Unmap(staging, 0); }
        return true;
    }

    /// <summary>
    /// Recreates the texture only when the size changes, then refreshes its whole content with
    /// WriteDiscard, copying h rows of w*4 bytes between the two strides.
    /// </summary>
    unsafe void EnsureInputTex(nint rgbaPtr, int w, int h) {
        var device = _device.RawDevice;
        var ctx = _device.Context;
        if (device is null || ctx is null) return;
        if (_inputTex is null || _inputW != w || _inputH != h) {
            _inputSrv?.Dispose(); _inputTex?.Dispose();
            _inputTex = device.CreateTexture2D(new Texture2DDescription {
                Width = (uint)w, Height = (uint)h, MipLevels = 1, ArraySize = 1,
                Format = Format.R8G8B8A8_UNorm, SampleDescription = new SampleDescription(1, 0),
                Usage = ResourceUsage.Dynamic, BindFlags = BindFlags.ShaderResource,
                CPUAccessFlags = CpuAccessFlags.Write,
            });
            _inputSrv = device.CreateShaderResourceView(_inputTex);
            _inputW = w; _inputH = h;
        }
        if (_inputTex is null) return;
        var m = ctx.Map(_inputTex, 0, MapMode.WriteDiscard, 0);
        D3D11CompositorDevice.CopyPlane(
            (byte*)rgbaPtr, w * 4, h, (byte*)m.DataPointer, (int)m.RowPitch, 4);
        ctx.Unmap(_inputTex, 0);
    }

    bool _disposed;
    // Release the intermediate texture pools, cached results and input texture.
    public void Dispose() {
        if (_disposed) return;
        _disposed = true;
        _intermediatePool.Dispose();
        ClearCachedResults();
        _hdrIntermediatePool?.Dispose();
        _hdrIntermediatePool = null;
        _lastOutputTex = null;
        _inputSrv?.Dispose(); _inputSrv = null;
        _inputTex?.Dispose(); _inputTex = null;
    }
}
