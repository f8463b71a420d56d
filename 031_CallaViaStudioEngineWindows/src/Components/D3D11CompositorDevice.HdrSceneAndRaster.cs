/*
 * Renders the HDR and raster parts of the compositor through the shared immediate context. On
 * demand, the linear HDR scene is tone-mapped into a derived SDR target, and revision counters
 * skip that draw when the scene is unchanged. For each output transform it builds HDR10 resources
 * (an RGBA16F staging texture and a P010 target with Y/UV views), then copies or scales the scene
 * into them and converts, at most once per output frame generation. Skia images are rasterized on
 * the GPU into cached per-source BGRA targets. It also reports and trims raster pool counters,
 * folding retired SVG canvas counts into the totals.
 */
using System.Buffers;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using SkiaSharp;
using Vortice.D3DCompiler;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Engine.Output;
using CallaVia.Studio.Engine.Rendering;
using CallaVia.Studio.Core.Media;
namespace CallaVia.Studio.Engine.Windows.Components;
public sealed partial class D3D11CompositorDevice : IDisposable
{
    /// <summary>
    /// Compiles HLSL against pixel shader model 5.0, passing the entry name as both the entry point
    /// and the source name.
    /// </summary>
    private ID3D11PixelShader CompileHdrPixelShader(string source, string entry)
    {
        ReadOnlyMemory<byte> compile = Compiler.Compile(source, entry, entry, "ps_5_0", ShaderFlags.None, EffectFlags.None);
        return _device.CreatePixelShader(compile.Span);
    }
    /// <summary>
    /// When no HDR10 output is configured, this is simply the output scene target.
    /// </summary>
    private SceneRenderTarget GetOutputSdrSceneTarget()
    {
        return GetSdrSceneTarget(GetOutputSceneTarget());
    }
    /// <summary>
    /// Returns source unchanged without HDR10 output. Otherwise it draws source.LinearView through
    /// the HDR-to-SDR shader into the lazily created source.SdrTarget, and redraws only when
    /// SdrRevision lags Revision. For example, Revision 5 with SdrRevision 5 returns the cached
    /// target, and after MarkSceneChanged raises Revision to 6 the next call redraws.
    /// </summary>
    private unsafe SceneRenderTarget GetSdrSceneTarget(SceneRenderTarget source)
    {
        if (SceneHdr10Output is null || source is null)
            return source;
        if (_context is null || _hdrToSdrPS is null || source.LinearView is null)
            throw new InvalidOperationException("The HDR-to-SDR scene pipeline is unavailable.");
        // The derived target is created on first use and stays attached to source for later calls.
        if (source.SdrTarget is null)
            CreateSceneTarget(ref source.SdrTarget, false);
        SceneRenderTarget destination = source.SdrTarget!;
        if (!destination.IsComplete)
            throw new InvalidOperationException("The derived SDR scene target is incomplete.");
        if (source.SdrRevision == source.Revision)
            return destination;
        ID3D11RenderTargetView target = destination.RenderTargetView!
            ?? throw new InvalidOperationException("The derived SDR render-target view is unavailable.");
        ID3D11RenderTargetView restoreTarget = SceneDrawTarget
            ?? throw new InvalidOperationException("The scene draw target is unavailable.");
        // The context scope covers the constant-buffer write, the draw and the state restore as
        // one sequence.
        using var _ = EnterImmediateContextScope();
        // WriteDiscard replaces the whole buffer, and the shader reads a float4 of (nominal peak
        // nits, SDR white nits, 0, 0) from slot 2.
        var mapped = _context.Map(_mediaToneMapCB!, 0, MapMode.WriteDiscard);
        try
        {
            Unsafe.Write(mapped.DataPointer.ToPointer(), new Vector4(
                SceneHdr10Output.NominalPeakNits,
                SceneHdr10Output.SdrWhiteNits,
                0f, 0f));
        }
        finally
        {
            _context.Unmap(_mediaToneMapCB!, 0);
        }
        try
        {
            // Six vertices form the two-triangle quad, drawn over the full _width by _height
            // viewport with blending off so HDR values overwrite the target.
            BindQuadDrawState();
            _context.OMSetRenderTargets(target, null!);
            _context.RSSetViewport(0f, 0f, _width, _height, 0f, 1f);
            _context.OMSetBlendState(null!);
            _context.PSSetConstantBuffer(2, _mediaToneMapCB);
            _context.PSSetShader(_hdrToSdrPS);
            // These are the same source constants the image raster pass uses below.
            UpdateSourceCB(0f, 0f, 1f, 1f, 1f, 1f, 1f, 0f, 1f, 0f, 0f);
            _context.PSSetShaderResource(0, source.LinearView);
            _context.Draw(6, 0);
            // The revision is recorded only after the draw is issued, so an exception leaves
            // SdrRevision behind and the next call tries again.
            source.SdrRevision = source.Revision;
        }
        finally
        {
            // Clears slot 0 so the HDR texture is not still bound as a shader input when it is
            // next bound as a render target.
            _context.PSSetShaderResource(0, null!);
            // Rebind the scene draw target, scene viewport and premultiplied-alpha blend state so
            // later scene draws don't land in the derived SDR target.
            _context.OMSetRenderTargets(restoreTarget, null!);
            SetSceneDrawViewport();
            _context.OMSetBlendState(_premulAlphaBlend);
        }
        return destination;
    }
    private Color4 SceneClearColor()
    {
        return SceneClearColor(ClearColor);
    }
    /// <summary>
    /// With HDR10 output, the sRGB-encoded straight-alpha clear color is linearized, premultiplied
    /// by alpha and made opaque. For example (1, 1, 1, 0.5) becomes (0.5, 0.5, 0.5, 1), the color
    /// over black. Without HDR10 output the value is returned as given.
    /// </summary>
    private Color4 SceneClearColor(Color4 value)
    {
        return SceneHdr10Output is null
            ? value
            : new Color4(
                LinearizeSdr(value.R) * value.A,
                LinearizeSdr(value.G) * value.A,
                LinearizeSdr(value.B) * value.A,
                1f);
    }
    /// <summary>
    /// This is the piecewise sRGB decode: a linear segment up to 0.04045 and a 2.4 power curve
    /// above it. For example, 0.04 maps to about 0.0031 and 0.5 maps to about 0.214.
    /// </summary>
    private static float LinearizeSdr(float value)
    {
        return value <= 0.04045f
            ? value / 12.92f
            : MathF.Pow((value + 0.055f) / 1.055f, 2.4f);
    }
    /// <summary>
    /// Each field is disposed and nulled, so a second call is a no-op and null checks elsewhere,
    /// such as the _hdrToSdrPS check in GetSdrSceneTarget, see the resource as gone.
    /// </summary>
    private void DisposeHdrSceneResources()
    {
        _hdrVideoIntermediatePool?.Dispose();
        _hdrVideoIntermediatePool = null;
        _hdrSceneCB?.Dispose();
        _hdrSceneCB = null;
        _colorCorrectHdrPS?.Dispose();
        _colorCorrectHdrPS = null;
        _hdrToSdrPS?.Dispose();
        _hdrToSdrPS = null;
        _p010LinearPS?.Dispose();
        _p010LinearPS = null;
        _nv12TextureHdrPS?.Dispose();
        _nv12TextureHdrPS = null;
        _nv12ArrayHdrPS?.Dispose();
        _nv12ArrayHdrPS = null;
        _uyvyHdrPS?.Dispose();
        _uyvyHdrPS = null;
        _bgraHdrPS?.Dispose();
        _bgraHdrPS = null;
    }
    /// <summary>
    /// Bumping Revision invalidates the derived SDR copy of the current scene, and resetting
    /// _currentProgramFrame drops the cached program frame.
    /// </summary>
    private void MarkSceneChanged()
    {
        _currentProgramFrame = default;
        if (_currentSceneTarget is not null)
            _currentSceneTarget.Revision++;
    }
    /// <summary>
    /// Throws ObjectDisposedException when the view's native pointer is already released, and
    /// ArgumentException for any format other than RGBA16F.
    /// </summary>
    internal static void ValidateLinearHdrInput(ID3D11ShaderResourceView source)
    {
        ObjectDisposedException.ThrowIf(source.NativePointer == IntPtr.Zero, source);
        if (source.Description.Format != Format.R16G16B16A16_Float)
            throw new ArgumentException("A linear HDR filter input must be an RGBA16F view.", nameof(source));
    }
    /// <summary>
    /// The entry must have no HDR resources yet, must carry HDR10 output settings, and must use the
    /// P010 BT.2020 PQ limited surface. HdrResources is attached before any native object is
    /// created, so a failure partway through leaves the objects created so far reachable for
    /// DisposeHdrOutputTransformEntry.
    /// </summary>
    private void CreateHdrOutputTransformEntry(OutputTransformEntry entry)
    {
        ID3D11Device device = _device
            ?? throw new InvalidOperationException("D3D11 device is unavailable.");
        ID3D11DeviceContext context = _context
            ?? throw new InvalidOperationException("D3D11 context is unavailable.");
        if (entry.HdrResources is not null
            || entry.VideoTransform.Hdr10Output is null
            || entry.VideoTransform.Surface != VideoSurfaceDescriptor.Hdr10P010Bt2020PqLimited)
        {
            throw new InvalidOperationException("HDR resources require a fresh, admitted HDR10 output transform.");
        }
        var created = new HdrOutputTransformResources();
        entry.HdrResources = created;
        created.Converter = new D3D11Hdr10Converter(device, context);
        // The RGBA16F texture has the transform's size and is both a render target, receiving the
        // copied or scaled scene, and a shader resource, serving as converter input.
        created.RgbTexture = device.CreateTexture2D(new Texture2DDescription
        {
            Width = (uint)(entry.VideoTransform.Width),
            Height = (uint)(entry.VideoTransform.Height),
            MipLevels = 1,
            ArraySize = 1,
            Format = Format.R16G16B16A16_Float,
            SampleDescription = new SampleDescription(1, 0),
            Usage = ResourceUsage.Default,
            BindFlags = BindFlags.RenderTarget | BindFlags.ShaderResource
        });
        // The test hook runs after the RGB texture exists but before any view of it is created.
        _testHooks?.AfterOutputTransformRgbTextureCreated();
        created.RgbTarget = device.CreateRenderTargetView(created.RgbTexture);
        created.Input = created.Converter.CreateInput(created.RgbTexture);
        // This P010 texture is what the converter writes to, and it is exposed through its two
        // plane views below.
        created.P010Texture = device.CreateTexture2D(new Texture2DDescription
        {
            Width = (uint)(entry.VideoTransform.Width),
            Height = (uint)(entry.VideoTransform.Height),
            MipLevels = 1,
            ArraySize = 1,
            Format = Format.P010,
            SampleDescription = new SampleDescription(1, 0),
            Usage = ResourceUsage.Default,
            BindFlags = BindFlags.RenderTarget | BindFlags.ShaderResource
        });
        created.Target = created.Converter.CreateTarget(created.P010Texture);
        // For P010, D3D11 exposes the luma plane through an R16_UNorm view and the interleaved
        // chroma plane through an R16G16_UNorm view. These views are published on the entry as
        // YSrv and UvSrv.
        created.YView = device.CreateShaderResourceView(
            created.P010Texture,
            new ShaderResourceViewDescription
            {
                Format = Format.R16_UNorm,
                ViewDimension = ShaderResourceViewDimension.Texture2D,
                Texture2D = new Texture2DShaderResourceView { MipLevels = 1 }
            });
        created.UvView = device.CreateShaderResourceView(
            created.P010Texture,
            new ShaderResourceViewDescription
            {
                Format = Format.R16G16_UNorm,
                ViewDimension = ShaderResourceViewDimension.Texture2D,
                Texture2D = new Texture2DShaderResourceView { MipLevels = 1 }
            });
        entry.YSrv = created.YView;
        entry.UvSrv = created.UvView;
    }
    /// <summary>
    /// Releases views before their textures and the converter last. Every resource goes by ref
    /// through the helper, which collects exceptions in failures instead of stopping. When anything
    /// fails, an AggregateException is thrown and HdrResources stays on the entry, so a later call
    /// can retry what remains.
    /// </summary>
    private void DisposeHdrOutputTransformEntry(OutputTransformEntry entry)
    {
        HdrOutputTransformResources? resources = entry.HdrResources;
        if (resources is null)
            return;
        // The published SRVs are cleared first so the entry no longer hands out views that are
        // about to be released.
        entry.YSrv = null;
        entry.UvSrv = null;
        List<Exception>? failures = null;
        DisposeOutputTransformResource(ref resources.UvView, null, ref failures);
        DisposeOutputTransformResource(ref resources.YView, null, ref failures);
        DisposeOutputTransformResource(ref resources.Target, null, ref failures);
        DisposeOutputTransformResource(ref resources.P010Texture, null, ref failures);
        DisposeOutputTransformResource(ref resources.Input, null, ref failures);
        DisposeOutputTransformResource(ref resources.RgbTarget, null, ref failures);
        DisposeOutputTransformResource(
            ref resources.RgbTexture,
            _testHooks is null ? null : _testHooks.BeforeOutputTransformRgbTextureDisposed,
            ref failures);
        DisposeOutputTransformResource(ref resources.Converter, null, ref failures);
        if (failures is not null && failures.Count > 0)
        {
            throw new AggregateException(
                $"HDR transform {entry.Id} cleanup failed; native owner retained for retry.",
                failures);
        }
        entry.HdrResources = null;
    }
    /// <summary>
    /// Returns false when a resource is missing, when there is no output frame yet (generation
    /// &lt;= 0), or when the scene is not RGBA16F. It also returns false when the scene's SDR white
    /// or peak nits differ from the transform's. Otherwise it fills RgbTexture from the scene, by
    /// copy or scaled draw, converts it to P010, and records the generation.
    /// </summary>
    private bool EnsureHdrOutputTransformConverted(OutputTransformEntry transform)
    {
        long generation = _outputFrameGeneration;
        HdrOutputTransformResources? resources = transform.HdrResources;
        Hdr10OutputSettings? settings = transform.VideoTransform.Hdr10Output;
        SceneRenderTarget? scene = GetOutputSceneTarget();
        if (generation <= 0 || _context is null ||
            resources?.Converter is null || resources.Input is null ||
            resources.Target is null || resources.RgbTexture is null ||
            resources.RgbTarget is null || settings is null ||
            scene?.Texture is null || scene.LinearView is null ||
            SceneHdr10Output is null ||
            SceneHdr10Output.SdrWhiteNits != settings.SdrWhiteNits ||
            SceneHdr10Output.NominalPeakNits != settings.NominalPeakNits ||
            scene.Texture.Description.Format != Format.R16G16B16A16_Float)
        {
            return false;
        }
        // A transform already converted for this generation returns true at once, so several
        // callers within one frame share one conversion.
        if (transform.LastConvertedGeneration == generation)
            return true;
        OutputScaleKernel kernel = ResolveTransformScaleKernel(transform);
        // The None kernel means a straight CopyResource, which requires identical dimensions. For
        // example, a 1920x1080 program with a 1280x720 transform throws here rather than copying.
        if (kernel == OutputScaleKernel.None)
        {
            if (transform.VideoTransform.Width != _width ||
                transform.VideoTransform.Height != _height)
            {
                throw new InvalidOperationException("HDR bypass must match the complete Program surface.");
            }
            using var _ = EnterImmediateContextScope();
            _context.UnsetRenderTargets();
            _context.CopyResource(resources.RgbTexture!, scene.Texture!);
        }
        else
        {
            // An unavailable shader or shared draw resource makes the conversion decline with
            // false instead of throwing.
            ID3D11PixelShader? shader = ResolveOutputScaleShader(kernel);
            if (shader is null || _quadVS is null || _sourceCB is null ||
                _outputScaleCB is null || _sampler is null)
            {
                return false;
            }
            // The aspect-fill result supplies the texture scale and offset passed to
            // UpdateSourceCB, choosing which part of the program surface is sampled to fill the
            // transform size.
            var aspectSourceRect = ComputeAspectFillSourceRect(
                _width,
                _height,
                transform.VideoTransform.Width,
                transform.VideoTransform.Height);
            using var _ = EnterImmediateContextScope();
            try
            {
                BindQuadDrawState();
                _context.OMSetRenderTargets(resources.RgbTarget!, null!);
                _context.RSSetViewport(
                    0f, 0f,
                    transform.VideoTransform.Width,
                    transform.VideoTransform.Height,
                    0f, 1f);
                // Blending is disabled so the scaled scene fully replaces the previous RGB
                // contents.
                _context.OMSetBlendState(null!);
                UpdateSourceCB(
                    0f, 0f, 1f, 1f,
                    1f,
                    aspectSourceRect.TexScaleX, aspectSourceRect.TexScaleY,
                    0f,
                    1f,
                    aspectSourceRect.TexOffsetX,
                    aspectSourceRect.TexOffsetY);
                _context.PSSetShader(shader);
                _context.PSSetConstantBuffer(2, _outputScaleCB);
                _context.PSSetShaderResource(0, scene.LinearView);
                _context.Draw(6, 0);
            }
            finally
            {
                // Unlike the scene passes, this path leaves the render targets unbound rather than
                // restoring the scene draw target.
                _context.PSSetShaderResource(0, null!);
                _context.UnsetRenderTargets();
            }
        }
        // Reads the RGBA16F input wrapping RgbTexture and writes the P010 target, using the
        // transform's SDR white and peak nits.
        resources.Converter.Convert(
            resources.Input,
            resources.Target,
            settings.SdrWhiteNits,
            settings.NominalPeakNits);
        // The generation is stored only after Convert returns, so a throwing conversion is retried
        // on the next call. The counter uses an interlocked increment.
        transform.LastConvertedGeneration = generation;
        Interlocked.Increment(ref _outputTransformConversionCount);
        return true;
    }
    internal long ImageUploadBytes => _imageUploads?.RetainedBytes ?? 0;
    internal long ImageUploadAllocations => _imageUploads?.Allocations ?? 0;
    internal long ImageUploadReplacements => _imageUploads?.Replacements ?? 0;
    /// <summary>
    /// Adds together idle trims from the upload pool, the retired SVG canvases and the live SVG
    /// canvas.
    /// </summary>
    internal long RasterPoolIdleTrims =>
        (_imageUploads?.IdleTrims ?? 0) + _retiredSvgSurfaceIdleTrims + (_svgCanvas?.SurfaceIdleTrims ?? 0);
    /// <summary>
    /// Evicts upload textures and SVG surfaces left idle for longer than window before now, and
    /// returns the number evicted. If the SVG trim throws anything other than OutOfMemoryException,
    /// SVG GPU rasterization is turned off and the canvas is disposed and logged. In that case only
    /// the upload evictions are counted.
    /// </summary>
    internal int TrimIdleRasterResources(long now, long window)
    {
        int evicted = _imageUploads?.TrimIdle(now, window) ?? 0;
        var canvas = _svgCanvas;
        if (canvas is null) return evicted;
        try { return evicted + canvas.TrimIdleSurfaces(now, window); }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // The flag is set before disposal so SVG GPU rasterization stays off even if Dispose
            // also throws.
            _svgRasterUnavailable = true;
            Exception? cleanupException = null;
            try { canvas.Dispose(); }
            catch (Exception disposeException) { cleanupException = disposeException; }
            finally { RetireSvgCanvasCounters(canvas); }
            DiagnosticsLogger.Warn(
                nameof(D3D11CompositorDevice),
                $"SVG GPU rasterization disabled for this device after a failed idle trim; using CPU: {exception}" +
                (cleanupException is null ? string.Empty : $"; cleanup failed: {cleanupException}"));
            return evicted;
        }
    }
    /// <summary>
    /// Creates the image raster shader, a CPU-writable dynamic constant buffer sized to
    /// ImageRasterConstants, and the pooled upload textures.
    /// </summary>
    private void InitializeImageRasterizer()
    {
        ReadOnlyMemory<byte> psCode = Compiler.Compile(ImageRasterShader, "PSImageRaster", "PSImageRaster", "ps_5_0");
        _imageRasterPS = _device.CreatePixelShader(psCode.Span);
        _imageRasterCB = _device.CreateBuffer(new BufferDescription
        {
            ByteWidth = (uint)(Unsafe.SizeOf<ImageRasterConstants>()),
            Usage = ResourceUsage.Dynamic,
            BindFlags = BindFlags.ConstantBuffer,
            CPUAccessFlags = CpuAccessFlags.Write
        });
        _imageUploads = new ImageUploadTextures(_device);
    }
    /// <summary>
    /// Uploads a Skia image and draws it into the source's cached raster target, and returns false
    /// to decline cases this path does not handle. Destination and clip edges map to target pixels
    /// as (edge + offset) * scale. For example, Left 10 with offsetX 5 and scaleX 2 gives 30.
    /// </summary>
    internal unsafe bool RasterizeImageToCache(
        int sourceId,
        long version,
        in ImageCanvasRenderer.RasterImage image,
        int width,
        int height,
        float scaleX,
        float scaleY,
        float offsetX,
        float offsetY)
    {
        if (_context is null || _rtv is null || _imageRasterPS is null ||
            _imageRasterCB is null || _imageUploads is null) return false;
        var destination = image.Destination;
        var clip = image.Clip;
        destination = new SKRect((destination.Left + offsetX) * scaleX, (destination.Top + offsetY) * scaleY,
            (destination.Right + offsetX) * scaleX, (destination.Bottom + offsetY) * scaleY);
        clip = new SKRect((clip.Left + offsetX) * scaleX, (clip.Top + offsetY) * scaleY,
            (clip.Right + offsetX) * scaleX, (clip.Bottom + offsetY) * scaleY);
        // Declines an empty destination and any non-finite destination or clip coordinate.
        if (destination.Width <= 0 || destination.Height <= 0 ||
            !float.IsFinite(destination.Left) || !float.IsFinite(destination.Top) ||
            !float.IsFinite(destination.Width) || !float.IsFinite(destination.Height) ||
            !float.IsFinite(clip.Left) || !float.IsFinite(clip.Top) ||
            !float.IsFinite(clip.Right) || !float.IsFinite(clip.Bottom)) return false;
        // With an antialias clip, a fractional destination edge is declined unless it lies at
        // least one pixel outside the matching clip edge. For example, with clip.Left 10, Left
        // 10.5 is declined while 8.5 passes because the clip hides that edge.
        if (image.AntialiasClip is not null &&
            ((destination.Left > clip.Left - 1f && destination.Left != MathF.Round(destination.Left)) ||
             (destination.Top > clip.Top - 1f && destination.Top != MathF.Round(destination.Top)) ||
             (destination.Right < clip.Right + 1f && destination.Right != MathF.Round(destination.Right)) ||
             (destination.Bottom < clip.Bottom + 1f && destination.Bottom != MathF.Round(destination.Bottom))))
            return false;
        var bitmap = image.GetPixels();
        // Caps each side at MaxImageRasterExtent and the total at 33,554,432 pixels, which is 8192
        // by 4096.
        if (bitmap.Width > MaxImageRasterExtent ||
            bitmap.Height > MaxImageRasterExtent ||
            (long)bitmap.Width * bitmap.Height > 33_554_432L) return false;
        D3D11CpuUploadSource upload = D3D11CpuUploadSource.FromSkiaPixels(
            bitmap.Info, bitmap.GetPixels(), bitmap.RowBytes, bitmap.Width, bitmap.Height);
        upload.Validate();
        // The pooled texture is acquired for the upload's size, bounded by the raster extent on
        // both axes.
        var pooled = _imageUploads.Acquire(
            upload.Width, upload.Height, MaxImageRasterExtent, MaxImageRasterExtent);
        // Copies using the mapped RowPitch, because the GPU row stride can differ from Skia's
        // RowBytes.
        var mapped = _context.Map(pooled.Texture, 0, MapMode.WriteDiscard);
        try { upload.CopyTo(mapped.DataPointer, (int)mapped.RowPitch); }
        finally { _context.Unmap(pooled.Texture, 0); }
        // The restore target is read before the cache entry is touched, so a missing scene target
        // throws without creating or evicting anything.
        ID3D11RenderTargetView restoreTarget = SceneDrawTarget ??
            throw new InvalidOperationException("The scene draw target is unavailable.");
        // The cached target may be larger than width by height, because it is reused whenever it
        // is at least that big.
        var cached = EnsureRasterTarget(sourceId, width, height);
        try
        {
            var constants = new ImageRasterConstants
            {
                Destination = new Vector4(destination.Left, destination.Top, destination.Width, destination.Height),
                Clip = new Vector4(clip.Left, clip.Top, clip.Right, clip.Bottom),
                SourceSize = new Vector2(upload.Width, upload.Height),
                Nearest = image.Nearest ? 1 : 0
            };
            if (image.AntialiasClip is { } antialiasClip)
            {
                constants.Antialias = 1f;
                constants.AntialiasClip = new Vector4((antialiasClip.Left + offsetX) * scaleX, (antialiasClip.Top + offsetY) * scaleY,
                    (antialiasClip.Right + offsetX) * scaleX, (antialiasClip.Bottom + offsetY) * scaleY);
                // When all four antialias clip edges are nearly integral, analytic antialiasing is
                // switched off. The antialias clip is then intersected into the hard clip instead.
                if (IsNearlyIntegralClipEdge(constants.AntialiasClip.X) &&
                    IsNearlyIntegralClipEdge(constants.AntialiasClip.Y) &&
                    IsNearlyIntegralClipEdge(constants.AntialiasClip.Z) &&
                    IsNearlyIntegralClipEdge(constants.AntialiasClip.W))
                {
                    constants.Antialias = 0f;
                    constants.Clip = new Vector4(
                        Math.Max(clip.Left, constants.AntialiasClip.X),
                        Math.Max(clip.Top, constants.AntialiasClip.Y),
                        Math.Min(clip.Right, constants.AntialiasClip.Z),
                        Math.Min(clip.Bottom, constants.AntialiasClip.W));
                }
            }
            using var _ = EnterImmediateContextScope();
            BindQuadDrawState();
            mapped = _context.Map(_imageRasterCB, 0, MapMode.WriteDiscard);
            try { Unsafe.Write(mapped.DataPointer.ToPointer(), constants); }
            finally { _context.Unmap(_imageRasterCB, 0); }
            try
            {
                _context.OMSetRenderTargets(cached.RasterTarget!, null!);
                _context.RSSetViewport(0f, 0f, width, height, 0f, 1f);
                // Clears the target to transparent so texels outside the drawn image stay empty.
                // The viewport covers only width by height, even in a larger reused texture.
                _context.ClearRenderTargetView(cached.RasterTarget!, new Color4(0f, 0f, 0f, 0f));
                _context.OMSetBlendState(null!);
                UpdateSourceCB(0f, 0f, 1f, 1f, 1f, 1f, 1f, 0f, 1f, 0f, 0f);
                // The raster constants use slot 3, which the finally block clears again.
                _context.PSSetConstantBuffer(3, _imageRasterCB);
                _context.PSSetShader(_imageRasterPS);
                _context.PSSetShaderResource(0, pooled.View);
                _context.Draw(6, 0);
            }
            finally
            {
                _context.PSSetShaderResource(0, null!);
                _context.PSSetConstantBuffer(3, null!);
                _context.OMSetRenderTargets(restoreTarget, null!);
                SetSceneDrawViewport();
                _context.OMSetBlendState(_premulAlphaBlend);
            }
            // TexScale is the ratio of requested to allocated size, so sampling stays inside the
            // drawn region. For example, 500 drawn in a 1000-wide texture gives 0.5.
            cached.FrameVersion = version;
            cached.TexScaleX = width / (float)cached.Width;
            cached.TexScaleY = height / (float)cached.Height;
            cached.LastUsedFrame = _frameStamp;
            return true;
        }
        catch
        {
            // Evicts the primary cache entry so a partially drawn target is not reused, then
            // rethrows.
            RemoveCachedSource(new SourceTextureKey(sourceId, SourceTextureLayer.Primary));
            throw;
        }
    }
    /// <summary>
    /// Reuses the primary entry when it has a raster target at least as large on both axes, and
    /// otherwise creates a BGRA texture with SRV and RTV views. A 1920x1080 target is counted as
    /// 8,294,400 bytes at 4 bytes per pixel. If creation fails partway, whatever was created is
    /// disposed and the exception is rethrown.
    /// </summary>
    private CachedSourceTexture EnsureRasterTarget(int sourceId, int width, int height)
    {
        if (_sourceTextureCache.TryGetValue(new SourceTextureKey(sourceId, SourceTextureLayer.Primary), out var existing) &&
            existing.RasterTarget is not null && existing.Width >= width && existing.Height >= height) return existing;
        var texture = _device.CreateTexture2D(new Texture2DDescription
        {
            Width = (uint)width, Height = (uint)height, MipLevels = 1, ArraySize = 1,
            Format = Format.B8G8R8A8_UNorm, SampleDescription = new SampleDescription(1, 0),
            Usage = ResourceUsage.Default, BindFlags = BindFlags.ShaderResource | BindFlags.RenderTarget
        });
        ID3D11ShaderResourceView? shaderView = null;
        ID3D11RenderTargetView? renderView = null;
        try
        {
            shaderView = _device.CreateShaderResourceView(texture);
            renderView = _device.CreateRenderTargetView(texture);
            var replacement = new CachedSourceTexture(texture, shaderView)
            {
                RasterTarget = renderView, Width = width, Height = height,
                SizeBytes = (long)width * height * 4L
            };
            // The old entry is removed before Add, because Dictionary.Add throws on an existing
            // key.
            RemoveCachedSource(new SourceTextureKey(sourceId, SourceTextureLayer.Primary));
            _sourceTextureCache.Add(new SourceTextureKey(sourceId, SourceTextureLayer.Primary), replacement);
            _sourceCacheBytes += replacement.SizeBytes;
            return replacement;
        }
        catch
        {
            renderView?.Dispose(); shaderView?.Dispose(); texture.Dispose();
            throw;
        }
    }
    /// <summary>
    /// Each SVG counter adds the live canvas value to the totals kept from retired canvases.
    /// </summary>
    internal long SvgGpuRasterizations => _retiredSvgRasterizations + (_svgCanvas?.Rasterizations ?? 0);
    internal long SvgGpuSurfaceRebuilds => _retiredSvgSurfaceRebuilds + (_svgCanvas?.SurfaceRebuilds ?? 0);
    internal long SvgGpuSurfaceBytes => _svgCanvas?.SurfaceBytes ?? 0;
    internal long SvgGpuSurfacePeakBytes => _svgSurfacePeakBytes;
    internal long SvgGpuSurfaceDestroyFailures => _retiredSvgSurfaceDestroyFailures + (_svgCanvas?.SurfaceDestroyFailures ?? 0);
    internal int SvgGpuRetiredSurfaces => _svgCanvas?.RetiredSurfaces ?? 0;
    internal int ImageUploadRetired => _imageUploads?.RetiredCount ?? 0;
    internal long ImageUploadDestroyFailures => _imageUploads?.DestroyFailures ?? 0;
    /// <summary>
    /// Moves a canvas's counts into the retired totals and detaches it, but only if its cleanup
    /// completed and it is still the current canvas. Counts are therefore neither lost nor added
    /// twice.
    /// </summary>
    private void RetireSvgCanvasCounters(D3D11SkiaCanvas canvas)
    {
        if (!canvas.CleanupCompleted || !ReferenceEquals(_svgCanvas, canvas)) return;
        _svgCanvas = null;
        _retiredSvgRasterizations += canvas.Rasterizations;
        _retiredSvgSurfaceRebuilds += canvas.SurfaceRebuilds;
        _retiredSvgSurfaceDestroyFailures += canvas.SurfaceDestroyFailures;
        _retiredSvgSurfaceIdleTrims += canvas.SurfaceIdleTrims;
    }
}
