/*
 * Drives each frame of the Direct3D 11 compositor. BeginFrame starts drawing into the scene
 * target, and transition and clip passes redirect drawing through _sceneDrawTarget.
 * DispatchRgbaToNv12 converts the finished frame into NV12 planes and optionally stages a copy in
 * a three-slot ring for CPU readback. Shared NV12 outputs and output transforms are looked up
 * under their locks and guarded by an admission flag and an in-use count, so cleanup closes
 * admission, waits for users to leave and then releases native objects. Canvas geometry changes
 * build a candidate generation that stays retained until retired. Cleanup attempts each release,
 * collects failures and logs them after dropping the device lease.
 */
using System.Numerics;
using System.Runtime.InteropServices;
using CallaVia.Studio.Core.Media;
using CallaVia.Studio.Domain;
using CallaVia.Studio.Domain.Animations;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Project;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Engine.Interfaces;
using CallaVia.Studio.Engine.Output;
using CallaVia.Studio.Engine.SceneGraph;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;
using MapFlags = Vortice.Direct3D11.MapFlags;

namespace CallaVia.Studio.Engine.Windows.Components;

/// <summary>
/// Frame lifecycle, transitions, element clips, NV12 conversion and readback, shared NV12
/// outputs, canvas generations and device cleanup.
/// </summary>
public sealed partial class D3D11CompositorDevice : IDisposable
{
    /// <summary>
    /// Pixels outside Clip or outside the destination rectangle (xy origin, zw size) return
    /// transparent black. Nearest &gt; 0.5 loads the texel at uv × SourceSize, clamped to the last
    /// texel; otherwise mip 0 is sampled. With Antialias the colour is scaled by per-axis coverage
    /// of AntialiasClip. For example, a pixel centre at x 10.5 with a clip edge at 10.25 gives
    /// saturate(10.5 − 10.25 + 0.5) = 0.75.
    /// </summary>
    private const string ImageRasterShader = """
        cbuffer ImageRasterCB : register(b3)
        {
            float4 Destination;
            float4 Clip;
            float4 AntialiasClip;
            float2 SourceSize;
            float Nearest;
            float Antialias;
        };
        Texture2D Source : register(t0);
        SamplerState Samp : register(s0);
        struct VSOutput { float4 Position : SV_POSITION; float2 TexCoord : TEXCOORD0; };
        float4 PSImageRaster(VSOutput input) : SV_TARGET
        {
            float2 p = input.Position.xy;
            if (p.x < Clip.x || p.y < Clip.y || p.x >= Clip.z || p.y >= Clip.w) return 0;
            float2 uv = (p - Destination.xy) / Destination.zw;
            if (any(uv < 0) || any(uv > 1)) return 0;
            float4 color = Nearest > 0.5
                ? Source.Load(int3(min(uv * SourceSize, SourceSize - 1), 0))
                : Source.SampleLevel(Samp, uv, 0);
            if (Antialias > 0.5)
            {
                float2 cover = saturate(min(p - AntialiasClip.xy + 0.5, AntialiasClip.zw - p + 0.5));
                color *= cover.x * cover.y;
            }
            return color;
        }
        """;

    // Rows: 0 clip origin (x, y), opacity, clip count; 1 element bounds in pixels; 2 rotation pivot
    // in pixels, cos, sin; 3 animation clip (normalized); 4 + 2i and 5 + 2i the affine map from
    // element-normalized space into the path space of clip i.
    private const string ClipMaskShader = """
        cbuffer ClipCB : register(b0) { float4 Rows[21]; };
        Texture2D Source : register(t0);
        Texture2D<float> Mask0 : register(t1);
        Texture2D<float> Mask1 : register(t2);
        Texture2D<float> Mask2 : register(t3);
        Texture2D<float> Mask3 : register(t4);
        Texture2D<float> Mask4 : register(t5);
        Texture2D<float> Mask5 : register(t6);
        Texture2D<float> Mask6 : register(t7);
        Texture2D<float> Mask7 : register(t8);
        SamplerState Samp : register(s0);
        struct VSOutput { float4 Position : SV_POSITION; float2 TexCoord : TEXCOORD0; };
        float SampleMask(Texture2D<float> mask, int index, float2 local)
        {
            float4 a = Rows[4 + 2 * index];
            float4 b = Rows[5 + 2 * index];
            float2 uv = float2(a.x * local.x + a.y * local.y + b.x, a.z * local.x + a.w * local.y + b.y);
            return all(uv >= 0) && all(uv <= 1) ? mask.SampleLevel(Samp, uv, 0) : 0;
        }
        float4 PSClip(VSOutput input) : SV_TARGET
        {
            float2 scene = input.Position.xy;
            float4 color = Source.Load(int3(scene - Rows[0].xy, 0));
            float2 d = scene - Rows[2].xy;
            float2 authored = Rows[2].xy + float2(d.x * Rows[2].z + d.y * Rows[2].w, -d.x * Rows[2].w + d.y * Rows[2].z);
            float2 local = (authored - Rows[1].xy) / Rows[1].zw;
            float coverage = Rows[0].z;
            if (any(local < Rows[3].xy) || any(local > Rows[3].zw)) coverage = 0;
            int count = (int)Rows[0].w;
            if (count > 0) coverage *= SampleMask(Mask0, 0, local);
            if (count > 1) coverage *= SampleMask(Mask1, 1, local);
            if (count > 2) coverage *= SampleMask(Mask2, 2, local);
            if (count > 3) coverage *= SampleMask(Mask3, 3, local);
            if (count > 4) coverage *= SampleMask(Mask4, 4, local);
            if (count > 5) coverage *= SampleMask(Mask5, 5, local);
            if (count > 6) coverage *= SampleMask(Mask6, 6, local);
            if (count > 7) coverage *= SampleMask(Mask7, 7, local);
            return color * coverage;
        }
        """;

    /// <summary>
    /// Used by DisposeSharedOutput to close the NT handle made by CreateSharedHandle; its result is
    /// not checked.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(nint handle);

    #region Frame
    /// <summary>
    /// Starts a frame: advances the frame stamps, makes the current scene target the output
    /// source, binds it and clears it with <see cref="ClearColor"/>.
    /// </summary>
    public void BeginFrame()
    {
        // Does nothing until the context and the scene render target view exist.
        if (_context == null || _rtv == null) return;
        _frameStamp++;
        _clipMaskStamp++;
        // Bumping the output generation and clearing the NV12 flag makes the previous conversion
        // stale. A canonical submission then reports NotReady until DispatchRgbaToNv12 runs for
        // this frame.
        _outputFrameGeneration++;
        _hasCurrentNv12Conversion = false;
        _outputFrameSource = SceneOutputSource.Current;
        _retainedProgramFrameIsCurrent = false;
        // Null means draw into the scene target; transition and clip passes set it to their own
        // targets.
        _sceneDrawTarget = null;
        MarkSceneChanged();
        using var scope = EnterImmediateContextScope();
        _context.OMSetRenderTargets(_rtv);
        SetSceneDrawViewport();
        _context.ClearRenderTargetView(_rtv, SceneClearColor(ClearColor));
        // Premultiplied-alpha blending is the default state for draws in this frame.
        _context.OMSetBlendState(_premulAlphaBlend);
    }

    /// <summary>Copies the current Program frame into the spare target so it can be output again.</summary>
    internal void RetainProgramFrame()
    {
        // When either scene target is missing, the retained flag is cleared, so
        // RestoreRetainedProgramFrame returns false.
        if (_context == null || _currentSceneTarget?.Texture is not { } current ||
            _spareSceneTarget?.Texture is not { } spare)
        {
            _hasRetainedProgramFrame = false;
            return;
        }
        using var scope = EnterImmediateContextScope();
        // CopyResource takes the destination first: the current scene is copied into the spare,
        // and the spare's revision is bumped because its content changed.
        _context.CopyResource(spare, current);
        _spareSceneTarget.Revision++;
        _hasRetainedProgramFrame = true;
        _retainedProgramFrameIsCurrent = true;
    }

    /// <summary>Makes the retained frame the current output again; false when none is retained.</summary>
    internal bool RestoreRetainedProgramFrame()
    {
        if (_disposed || !_hasRetainedProgramFrame || _context == null ||
            _currentSceneTarget?.Texture is not { } current || _spareSceneTarget?.Texture is not { } spare)
            return false;
        // Copies the spare back over the current target and advances the stamps as BeginFrame
        // does, but without clearing. The restored frame therefore needs a fresh NV12 conversion.
        using (EnterImmediateContextScope())
            _context.CopyResource(current, spare);
        MarkSceneChanged();
        _frameStamp++;
        _outputFrameGeneration++;
        _hasCurrentNv12Conversion = false;
        _outputFrameSource = SceneOutputSource.Current;
        _retainedProgramFrameIsCurrent = true;
        return true;
    }

    internal void DiscardRetainedProgramFrame()
    {
        _hasRetainedProgramFrame = false;
        _retainedProgramFrameIsCurrent = false;
        // When output was reading from the spare target, it falls back to the current one so
        // nothing reads the discarded frame.
        if (_outputFrameSource == SceneOutputSource.Spare)
            _outputFrameSource = SceneOutputSource.Current;
    }

    /// <summary>Copies the video prepass intermediate of the given size into a background texture.</summary>
    internal bool CopyVideoIntermediateToBackground(ID3D11Texture2D destination, int width, int height)
    {
        ArgumentNullException.ThrowIfNull(destination);
        if (_context == null) return false;
        // Null when the intermediate of this size cannot be had. Only the top-left width × height
        // region of its first texture is copied.
        var entry = GetOrCreateVideoFilterIntermediate(width, height);
        if (entry == null) return false;
        using var scope = EnterImmediateContextScope();
        _context.CopySubresourceRegion(destination, 0, 0, 0, 0, entry.Textures[0], 0, new Box(0, 0, 0, width, height, 1));
        return true;
    }

    internal bool RenderNv12PlanesToBackground(ID3D11ShaderResourceView? ySrv, ID3D11ShaderResourceView? uvSrv,
        ID3D11Texture2D destination, int width, int height)
    {
        if (ySrv is null || uvSrv is null || _nv12ToRgbaPS is null) return false;
        // The && runs the copy only when the NV12-to-RGBA render returned a view.
        return RenderNv12ToRgbaIntermediate(ySrv.NativePointer, uvSrv.NativePointer, _nv12ToRgbaPS, width, height) != null
            && CopyVideoIntermediateToBackground(destination, width, height);
    }

    internal ID3D11ShaderResourceView? RenderCpuP010SourceToRgbaForFilter(int sourceId, long frameVersion, in FrameData frame, bool linearHdr)
    {
        // Returns null when no P010 shader fits the frame. The cache entry is per source id and
        // sized to the frame, and it is stamped with the current frame.
        if (!TryResolveCpuP010Shader(in frame, linearHdr, out var shader)) return null;
        var cached = EnsureCpuP010CacheEntry(sourceId, frame.Width, frame.Height);
        UploadCpuP010Frame(cached, frameVersion, in frame);
        cached.LastUsedFrame = _frameStamp;
        return RenderNv12ToRgbaIntermediate(cached.YSrv!.NativePointer, cached.UVSrv!.NativePointer, shader!,
            frame.Width, frame.Height, 1f, 1f, linearHdr);
    }

    internal void DrawCpuP010Source(int sourceId, long frameVersion, in FrameData frame,
        float dx, float dy, float dw, float dh, float opacity, float rotationDeg = 0f, float rtAspect = 1f)
    {
        // The HDR variant is chosen whenever the scene has HDR10 output.
        if (!TryResolveCpuP010Shader(in frame, SceneHdr10Output is not null, out var shader)) return;
        var cached = EnsureCpuP010CacheEntry(sourceId, frame.Width, frame.Height);
        UploadCpuP010Frame(cached, frameVersion, in frame);
        cached.LastUsedFrame = _frameStamp;
        MarkSceneChanged();
        using var scope = EnterImmediateContextScope();
        BindSceneQuadDrawState();
        // The tone-map constants are bound to slot 2 for the P010 shaders.
        _context!.PSSetConstantBuffer(2, _mediaToneMapCB);
        _context.OMSetBlendState(_alphaBlend);
        UpdateSourceCB(dx, dy, dw, dh, opacity, 1f, 1f, rotationDeg, rtAspect, 0f, 0f);
        _context.PSSetShader(shader);
        try
        {
            SetNv12ShaderResources(cached.YSrv!.NativePointer, cached.UVSrv!.NativePointer);
            // Six vertices draw the full quad as two triangles.
            _context.Draw(6, 0);
        }
        finally
        {
            // Unbound in a finally, so the cached planes are not left bound to the pixel stage
            // even when the draw throws.
            _context.PSSetShaderResource(0, null!);
            _context.PSSetShaderResource(1, null!);
        }
    }

    /// <summary>
    /// Binds two raw SRV pointers to pixel-shader slots 0 and 1 without taking ownership, through
    /// ID3D11DeviceContext::PSSetShaderResources (vtable slot 8).
    /// </summary>
    private unsafe void SetNv12ShaderResources(nint ySrv, nint uvSrv)
    {
        nint context = _context!.NativePointer;
        // Both views are written to a stack array so one call binds slots 0 and 1; callers keep
        // ownership and unbind them after their draw.
        nint* views = stackalloc nint[2] { ySrv, uvSrv };
        ((delegate* unmanaged[Stdcall]<nint, uint, uint, nint*, void>)(*(void***)context)[8])(context, 0, 2, views);
    }
    #endregion

    #region Transitions
    /// <summary>
    /// Redirects scene drawing into the "from" (A) or "to" (B) transition target and clears it,
    /// to the backdrop colour when one is given.
    /// </summary>
    internal void BeginTransitionPass(bool from, Color4? clearColor)
    {
        if (_device == null || _context == null) return;
        // Creates the A and B targets when needed, in the HDR format when the scene has HDR10
        // output.
        _canvas.EnsureTransitionRenderTargets(_device, SceneHdr10Output is not null);
        var target = from ? _transRTV_A : _transRTV_B;
        // Without a target, the pass is skipped and drawing stays on the current target.
        if (target is null) return;
        _sceneDrawTarget = target;
        using var scope = EnterImmediateContextScope();
        _context.OMSetRenderTargets(target);
        SetSceneDrawViewport();
        // Without a backdrop colour the target is cleared to transparent black.
        _context.ClearRenderTargetView(target, clearColor is { } color ? SceneClearColor(color) : new Color4(0f, 0f, 0f, 0f));
    }

    /// <summary>Blends the A and B transition targets into the scene at the eased progress.</summary>
    internal unsafe void DrawTransitionBlend(float progress, int transitionType, int direction, EasingType easing)
    {
        // Reset first, so drawing returns to the scene target even when the blend is skipped
        // below.
        _sceneDrawTarget = null;
        if (_context == null || _transitionPS == null || _transitionCB == null ||
            _transSRV_A is null || _transSRV_B is null) return;
        float eased = SceneTransitionGeometry.Ease(transitionType, easing, progress, direction);
        SceneTransitionFrame frame = SceneTransitionGeometry.Evaluate(transitionType, direction, eased);
        MarkSceneChanged();
        using var scope = EnterImmediateContextScope();
        // The buffer holds 20 floats, replaced as a whole by WriteDiscard: eased progress, type
        // and two padding floats, then the from and to transforms at 4 and 8, then the from and to
        // clips at 12 and 16, four floats each.
        var mapped = _context.Map(_transitionCB, 0, MapMode.WriteDiscard, MapFlags.None);
        try
        {
            float* values = (float*)mapped.DataPointer;
            values[0] = eased;
            values[1] = transitionType;
            values[2] = 0f;
            values[3] = 0f;
            WriteTransitionTransform(values + 4, frame.From);
            WriteTransitionTransform(values + 8, frame.To);
            WriteTransitionClip(values + 12, frame.From);
            WriteTransitionClip(values + 16, frame.To);
        }
        finally
        {
            _context.Unmap(_transitionCB, 0);
        }
        BindSceneQuadDrawState();
        _context.OMSetBlendState(_premulAlphaBlend);
        // A full-canvas quad at full opacity, so the transition shader alone decides each pixel.
        UpdateSourceCB(0f, 0f, 1f, 1f, 1f);
        _context.PSSetShader(_transitionPS);
        _context.PSSetConstantBuffer(2, _transitionCB);
        try
        {
            _context.PSSetShaderResource(0, _transSRV_A);
            _context.PSSetShaderResource(1, _transSRV_B);
            _context.Draw(6, 0);
        }
        finally
        {
            _context.PSSetShaderResource(0, null!);
            _context.PSSetShaderResource(1, null!);
        }
    }
    #endregion

    #region Element clips
    /// <summary>
    /// Redirects drawing of one element into a clip surface covering its clipped pixel bounds.
    /// Returns false when the clipped region is empty or no surface can be had; the element is
    /// then skipped.
    /// </summary>
    internal bool BeginElementClip(ElementClipChain clips, in ResolvedSceneItemProperties effective,
        float baseWidth, float baseHeight, bool groupOpacity, float opacity)
    {
        // Clips do not nest: while one capture is active, another element's clip returns false.
        if (_device == null || _context == null || _clipCaptureActive || baseWidth <= 0 || baseHeight <= 0)
            return false;
        // Bounds are authored at the base size and scaled to the canvas; with a base width of 1920
        // on a 3840 canvas, x values double.
        float scaleX = (float)_width / baseWidth;
        float scaleY = (float)_height / baseHeight;
        var bounds = new Rect2D(effective.Bounds.X * scaleX, effective.Bounds.Y * scaleY,
            effective.Bounds.Width * scaleX, effective.Bounds.Height * scaleY);
        if (bounds.Width <= 0 || bounds.Height <= 0) return false;
        // With no clip paths the region is the whole canvas; otherwise it is the pixel bounds of
        // the rotated clip shapes within the canvas.
        SkiaSharp.SKRectI pixels = clips.Clips.IsEmpty
            ? new SkiaSharp.SKRectI(0, 0, _width, _height)
            : ComputeClipPixelBounds(clips, bounds, effective.Pivot, effective.Rotation, _width, _height);
        if (effective.AnimationClip.IsActive)
            pixels = SkiaSharp.SKRectI.Intersect(pixels, ComputeAnimationClipPixelBounds(
                bounds, effective.Pivot, effective.Rotation, effective.AnimationClip, _width, _height));
        // An empty region means nothing of the element is visible, so it is skipped.
        if (pixels.IsEmpty || pixels.Width <= 0 || pixels.Height <= 0) return false;

        // HDR scene surfaces take 8 bytes per pixel and SDR 4; the surface size checks and the
        // slot budget use this.
        int bytesPerPixel = SceneHdr10Output is null ? 4 : 8;
        ValidateClipLogicalSurface(pixels.Width, pixels.Height, bytesPerPixel);
        EnsureClipPipeline();
        _clipTargets ??= new ClipSurfaceSlots(this, bytesPerPixel);
        ClipSurface surface;
        try
        {
            surface = _clipTargets.Acquire(pixels.Width, pixels.Height, _width, _height);
        }
        catch (ClipSurfacePressureException)
        {
            // Retire the retained surfaces and retry once with an empty budget.
            _clipRetiredSurfaceCreations += _clipTargets.Allocations;
            _clipTargets.Dispose();
            _clipTargets = new ClipSurfaceSlots(this, bytesPerPixel);
            // A second pressure failure is not caught and propagates to the caller.
            surface = _clipTargets.Acquire(pixels.Width, pixels.Height, _width, _height);
        }

        // Opacity is applied here only for group opacity; otherwise the mask applies coverage
        // alone.
        WriteClipRows(clips, bounds, effective, pixels, groupOpacity ? opacity : 1f);
        // The previous target is saved so EndElementClip composites onto it and restores it.
        _clipPreviousTarget = SceneDrawTarget;
        _clipTarget = surface;
        _clipPixelBounds = pixels;
        _clipCaptureActive = true;
        var target = surface.Target.RenderTargetViews[0];
        _sceneDrawTarget = target;
        using var scope = EnterImmediateContextScope();
        _context.OMSetRenderTargets(target);
        // Cleared to transparent because compositing multiplies the surface by coverage and blends
        // it premultiplied.
        _context.ClearRenderTargetView(target, new Color4(0f, 0f, 0f, 0f));
        SetSceneDrawViewport();
        return true;
    }

    /// <summary>Ends the clip capture; when <paramref name="composite"/> the masked surface is drawn onto the previous target.</summary>
    internal void EndElementClip(bool composite)
    {
        // Does nothing when no capture is active, so an extra call is harmless.
        if (!_clipCaptureActive) return;
        var surface = _clipTarget;
        var previous = _clipPreviousTarget;
        var pixels = _clipPixelBounds;
        // Capture state is cleared before the context check, so the capture ends even without a
        // context.
        _clipCaptureActive = false;
        _clipTarget = null;
        _clipPreviousTarget = null;
        // Null stands for the main scene target, so a saved reference to _rtv is turned back into
        // null.
        _sceneDrawTarget = ReferenceEquals(previous, _rtv) ? null : previous;
        if (_context == null) return;
        using var scope = EnterImmediateContextScope();
        try
        {
            // Returning here still runs the finally, which unbinds resources and restores the
            // target.
            if (!composite || surface is null || previous is null || _clipMaskShader is null) return;
            MarkSceneChanged();
            BindQuadDrawState();
            _context.OMSetRenderTargets(previous);
            // The viewport covers only the clip's pixel bounds, so the shader runs there and reads
            // the surface at scene position minus the clip origin in row 0.
            _context.RSSetViewport(pixels.Left, pixels.Top, pixels.Width, pixels.Height);
            _context.OMSetBlendState(_premulAlphaBlend);
            UpdateSourceCB(0f, 0f, 1f, 1f, 1f);
            _context.PSSetShader(_clipMaskShader);
            _context.PSSetConstantBuffer(0, _clipMaskConstants);
            _context.PSSetShaderResource(0, surface.Target.ShaderResourceViews[0]);
            // The mask views fill slots 1 to 8, read as Mask0 to Mask7.
            _context.PSSetShaderResources(1, _clipViews);
            _context.Draw(6, 0);
        }
        finally
        {
            // Nine slots are unbound: the surface at slot 0 and the eight mask slots.
            _context.PSUnsetShaderResources(0, 9);
            // Cleared so the array holds no references to mask views after the draw.
            Array.Clear(_clipViews);
            _context.OMSetRenderTargets(SceneDrawTarget!);
            SetSceneDrawViewport();
            _context.OMSetBlendState(_premulAlphaBlend);
        }
    }

    /// <summary>Element geometry of a transition-time hit mapping.</summary>
    private struct TransitionLiveScope
    {
        internal Rect2D bounds;
        internal Point2D pivot;
        internal double rotation;
    }

    /// <summary>The clip transform that a shared draw maps element points through.</summary>
    private struct SharedFrameDrawScope
    {
        internal ClipTransform t;
    }

    private unsafe void WriteClipRows(ElementClipChain clips, Rect2D bounds, in ResolvedSceneItemProperties effective,
        SkiaSharp.SKRectI pixels, float opacity)
    {
        // Both arrays are cleared, so rows past the clip count are zero and unused view slots are
        // null.
        Array.Clear(_clipRows);
        Array.Clear(_clipViews);
        var pivot = ElementTransformGeometry.RotationOrigin(bounds, effective.Pivot);
        double radians = effective.Rotation * Math.PI / 180.0;
        int count = clips.Clips.Length;
        // Opacity is clamped to [0, 1]; the shader reads the count from w to decide how many masks
        // to multiply in.
        _clipRows[0] = new Vector4(pixels.Left, pixels.Top, Math.Clamp(opacity, 0f, 1f), count);
        _clipRows[1] = new Vector4((float)bounds.X, (float)bounds.Y, (float)bounds.Width, (float)bounds.Height);
        _clipRows[2] = new Vector4((float)pivot.X, (float)pivot.Y, (float)Math.Cos(radians), (float)Math.Sin(radians));
        var animation = effective.AnimationClip;
        // An inactive animation clip gets infinite bounds, so the shader's range test never zeroes
        // coverage.
        _clipRows[3] = animation.IsActive
            ? new Vector4(animation.Left, animation.Top, animation.Right, animation.Bottom)
            : new Vector4(float.NegativeInfinity, float.NegativeInfinity, float.PositiveInfinity, float.PositiveInfinity);
        for (int index = 0; index < count; index++)
        {
            ElementClip clip = clips.Clips[index];
            // The path-space map is affine, so three probes give its coefficients.
            Point2D origin = clip.Transform.Unmap(new Point2D(0, 0));
            Point2D unitX = clip.Transform.Unmap(new Point2D(1, 0));
            Point2D unitY = clip.Transform.Unmap(new Point2D(0, 1));
            // For example, probes giving origin (10, 20), unit X (12, 20) and unit Y (10, 23) make
            // row a (2, 0, 0, 3) and row b (10, 20). The shader then computes uv = (2x + 10, 3y +
            // 20).
            _clipRows[4 + 2 * index] = new Vector4(
                (float)(unitX.X - origin.X), (float)(unitY.X - origin.X),
                (float)(unitX.Y - origin.Y), (float)(unitY.Y - origin.Y));
            _clipRows[5 + 2 * index] = new Vector4((float)origin.X, (float)origin.Y, 0f, 0f);
            // Each mask is built at the clipped pixel size.
            _clipViews[index] = GetClipMask(clip.Path, pixels.Width, pixels.Height).View;
        }
        var mapped = _context!.Map(_clipMaskConstants!, 0, MapMode.WriteDiscard, MapFlags.None);
        try
        {
            // 336 bytes is 21 Vector4 rows of 16 bytes, the size of the shader's Rows[21].
            fixed (Vector4* rows = _clipRows)
                Buffer.MemoryCopy(rows, (void*)mapped.DataPointer, 336, 336);
        }
        finally
        {
            _context.Unmap(_clipMaskConstants!, 0);
        }
    }
    #endregion

    #region NV12 conversion and readback
    /// <summary>
    /// Converts the current (or retained) Program frame into the canvas NV12 planes and, when CPU
    /// readback is active, stages a copy in the next readback ring slot.
    /// </summary>
    internal Nv12ConversionResult DispatchRgbaToNv12(Nv12FrameRequest request)
    {
        // Unavailable when the device is disposed or any conversion resource is missing.
        if (_disposed || _context == null || _rgbaToNv12CS == null || _nv12OutYUav == null || _nv12OutUVUav == null)
            return Nv12ConversionResult.DeviceUnavailable();
        // A retained frame is used only when one exists; otherwise the target is null and the call
        // ends as NotReady.
        SceneRenderTarget? sceneTarget = request.UseRetainedProgramFrame
            ? (_hasRetainedProgramFrame ? _spareSceneTarget : null)
            : GetOutputSceneTarget();
        var source = GetSdrSceneTarget(sceneTarget!)?.LinearView;
        // Generation 0 means no frame has begun, so there is nothing to convert.
        if (source == null || _outputFrameGeneration <= 0)
            return Nv12ConversionResult.NotReady();
        var metadata = new Nv12FrameMetadata(_outputFrameGeneration, request.TimestampNs,
            VideoSurfaceDescriptor.SdrNv12Bt709Limited, request.ProgramSpan, request.CameraTiming);
        using (EnterImmediateContextScope())
        {
            // Render targets are unset so the scene texture can be bound as a compute shader
            // input, since one resource cannot be bound as both.
            _context.UnsetRenderTargets();
            try
            {
                _context.CSSetShader(_rgbaToNv12CS);
                _context.CSSetShaderResource(0, source);
                _context.CSSetUnorderedAccessView(0, _nv12OutYUav);
                _context.CSSetUnorderedAccessView(1, _nv12OutUVUav);
                // Rounds up to cover partial tiles: 1920 × 1080 dispatches 120 × 68 groups, and 68
                // × 16 = 1088 rows covers 1080.
                _context.Dispatch((uint)(_width + 15) / 16, (uint)(_height + 15) / 16, 1);
            }
            finally
            {
                _context.CSSetShaderResource(0, null!);
                _context.CSSetUnorderedAccessView(0, (ID3D11UnorderedAccessView?)null);
                _context.CSSetUnorderedAccessView(1, (ID3D11UnorderedAccessView?)null);
                _context.OMSetRenderTargets(SceneDrawTarget!);
            }
            // Recording the generation marks the canvas NV12 planes as current for this frame;
            // SubmitNv12ToSharedTexture checks it.
            _nv12ConversionGeneration = _outputFrameGeneration;
            _hasCurrentNv12Conversion = true;
            _currentNv12Metadata = metadata;
            _currentProgramFrame = new GpuProgramFrameMetadata(metadata.Generation, request.TimestampNs, SceneSurface,
                SceneHdr10Output?.SdrWhiteNits ?? 0f, request.ProgramSpan, request.CameraTiming);
            _gpuSubmissionPending = true;
            // Staging happens only when CPU readback is active and both staging textures of the
            // write slot exist.
            if (request.CpuReadbackActive && _nv12StagingYRing[_stagingWriteIdx] is { } stagingY &&
                _nv12StagingUVRing[_stagingWriteIdx] is { } stagingUv)
            {
                int slot = _stagingWriteIdx;
                _context.CopyResource(stagingY, _nv12OutY!);
                _context.CopyResource(stagingUv, _nv12OutUV!);
                _nv12StagingMetadata[slot] = metadata;
                _nv12StagingAllowsDrop[slot] = request.AllowCpuReadbackDrop;
                _readbackSlot = slot;
                // The ring has three slots: writing slot 2 moves the index to 0.
                _stagingWriteIdx = (slot + 1) % 3;
                // Capped at 3 because only three staged frames can exist.
                _cpuReadbackStagedCount = Math.Min(_cpuReadbackStagedCount + 1, 3);
                _cpuReadbackEpoch = request.CpuReadbackEpoch;
                _nv12ConversionStatus = Nv12ReadbackStatus.Ready;
            }
        }
        // Ready is returned even when nothing was staged for readback.
        return Nv12ConversionResult.Ready(metadata, true, _currentProgramFrame);
    }

    private Nv12ReadbackResult ReadBackNv12FromGpuCore(Memory<byte> destination)
    {
        if (_context == null) return Nv12ReadbackResult.DeviceUnavailable();
        // NotReady until a frame has been staged; a ready result is cached.
        if (_cpuReadbackStagedCount <= 0) return Nv12ReadbackResult.NotReady();
        using var scope = EnterImmediateContextScope();
        var result = DownloadPrevious(destination);
        if (result.IsReady) _cachedNv12Readback = result;
        return result;
    }

    /// <summary>Hands the latest completed readback to the consumer, at most once per staged frame.</summary>
    internal void DrainNv12Readback(Action<Nv12ReadbackResult> consumer)
    {
        ArgumentNullException.ThrowIfNull(consumer);
        if (_context == null || _cpuReadbackStagedCount <= 0) return;
        Nv12ReadbackResult result;
        using (EnterImmediateContextScope())
            result = DownloadPrevious(Memory<byte>.Empty);
        if (!result.IsReady) return;
        // The staged count is reset only after a ready result, so the same frames are not handed
        // over twice and a failed download is retried on the next drain.
        _cpuReadbackStagedCount = 0;
        _cachedNv12Readback = result;
        consumer(result);
    }

    private unsafe Nv12ReadbackResult DownloadNv12SlotCore(int readbackSlot, Memory<byte> destination, MapFlags mapFlags)
    {
        if (_context == null || readbackSlot < 0 || readbackSlot >= 3)
            return Nv12ReadbackResult.DeviceUnavailable();
        var stagingY = _nv12StagingYRing[readbackSlot];
        var stagingUv = _nv12StagingUVRing[readbackSlot];
        if (stagingY is null || stagingUv is null) return Nv12ReadbackResult.NotReady();
        int width = _width, height = _height;
        // NV12 is a full-size Y plane plus a half-size UV plane: 1920 × 1080 needs 2,073,600 +
        // 1,036,800 = 3,110,400 bytes. Multiplication is checked so an overflow throws.
        int required = checked(width * height * 3) / 2;
        Memory<byte> target = destination;
        if (target.IsEmpty)
        {
            // With no destination, a compositor-owned buffer is reused and reallocated when the
            // size changes, so the returned memory is overwritten by the next such download.
            if (_nv12ReadbackBuffer is null || _nv12ReadbackBuffer.Length != required)
                _nv12ReadbackBuffer = new byte[required];
            target = _nv12ReadbackBuffer;
        }
        // The Y plane has height rows of width bytes. The UV plane has height / 2 rows of width
        // bytes, as interleaved U and V pairs. The UV plane is read only when Y succeeded.
        var status = CopyStagingPlane(stagingY, target.Span[..(width * height)], width, height, mapFlags);
        if (status == Nv12ReadbackStatus.Success)
            status = CopyStagingPlane(stagingUv, target.Span.Slice(width * height, width * height / 2), width, height / 2, mapFlags);
        return status switch
        {
            Nv12ReadbackStatus.Success => Nv12ReadbackResult.Ready(_nv12StagingMetadata[readbackSlot], target[..required]),
            Nv12ReadbackStatus.NotReady => Nv12ReadbackResult.NotReady(),
            Nv12ReadbackStatus.DeviceUnavailable => Nv12ReadbackResult.DeviceUnavailable(),
            _ => Nv12ReadbackResult.MapFailed(),
        };
    }

    private unsafe Nv12ReadbackStatus CopyStagingPlane(ID3D11Texture2D staging, Span<byte> destination,
        int rowBytes, int rows, MapFlags mapFlags)
    {
        // The map HRESULT is turned into a status. Any status other than Success returns before
        // the try, so no Unmap is made for a failed map.
        var hr = _context!.Map(staging, 0, MapMode.Read, mapFlags, out MappedSubresource mapped);
        var status = ClassifyNv12ReadbackMapHResult(hr.Code);
        if (status != Nv12ReadbackStatus.Success) return status;
        try
        {
            // The row pitch can exceed the row width, so rows are copied one by one. With width
            // 1920 and pitch 2048, 1920 bytes of every 2048 are taken.
            var source = new ReadOnlySpan<byte>((void*)mapped.DataPointer, checked((int)mapped.RowPitch * rows));
            for (int row = 0; row < rows; row++)
                source.Slice(row * (int)mapped.RowPitch, rowBytes).CopyTo(destination.Slice(row * rowBytes, rowBytes));
        }
        finally
        {
            _context.Unmap(staging, 0);
        }
        return Nv12ReadbackStatus.Success;
    }
    #endregion

    #region Output transforms
    private static OutputScaleKernel ResolveTransformScaleKernel(OutputTransformEntry transform) =>
        transform.VideoTransform.ScaleKernel;

    /// <summary>SDR canvas-sized transforms read the canvas NV12 planes instead of their own.</summary>
    private static bool UsesCanonicalOutput(OutputTransformEntry transform) =>
        transform.VideoTransform.Hdr10Output is null && transform.VideoTransform.ScaleKernel == OutputScaleKernel.Bypass;

    private OutputTransformEntry? TryEnterOutputTransform(int transformId)
    {
        using var scope = _outputTransformsLock.EnterScope();
        // Entry happens under the same lock with which ReleaseOutputTransform closes admission, so
        // no user can slip in after closing and be missed by the in-use wait.
        if (!_outputTransforms.TryGetValue(transformId, out var entry) || entry.AdmissionClosed)
            return null;
        Interlocked.Increment(ref entry.InUse);
        return entry;
    }

    private static void ExitOutputTransform(OutputTransformEntry transform) =>
        Interlocked.Decrement(ref transform.InUse);

    /// <summary>Drops one reference; the last one closes admission and releases the native resources.</summary>
    internal void ReleaseOutputTransform(int transformId)
    {
        OutputTransformEntry? entry;
        using (_outputTransformsLock.EnterScope())
        {
            if (!_outputTransforms.TryGetValue(transformId, out entry)) return;
            entry.ReferenceCount--;
            // Other holders keep the entry alive; only the last reference goes on to close
            // admission and remove the id mapping.
            if (entry.ReferenceCount > 0) return;
            entry.AdmissionClosed = true;
            _outputTransformIds.Remove(entry.VideoTransform);
        }
        // The gate stops two cleanups of the same entry from disposing it at once.
        entry.CleanupGate.Wait();
        try
        {
            // Spins until in-flight users have left through ExitOutputTransform.
            SpinWait.SpinUntil(() => Volatile.Read(ref entry.InUse) == 0);
            DisposeOutputTransformEntry(entry);
            // Removal follows a successful disposal. If disposal throws, the entry stays in the
            // map with admission closed, so Cleanup can retry it.
            using (_outputTransformsLock.EnterScope())
                _outputTransforms.Remove(transformId);
        }
        finally
        {
            entry.CleanupGate.Release();
        }
    }

    private void DisposeOutputTransformEntry(OutputTransformEntry entry)
    {
        // HDR resources go first, then views before their textures. Every release is attempted,
        // and failures are thrown together afterwards.
        DisposeHdrOutputTransformEntry(entry);
        List<Exception>? failures = null;
        DisposeOutputTransformResource(ref entry.YSrv, null, ref failures);
        DisposeOutputTransformResource(ref entry.UvSrv, null, ref failures);
        DisposeOutputTransformResource(ref entry.YUav, null, ref failures);
        DisposeOutputTransformResource(ref entry.UvUav, null, ref failures);
        DisposeOutputTransformResource(ref entry.RgbSrv, null, ref failures);
        DisposeOutputTransformResource(ref entry.RgbSrgbRtv, null, ref failures);
        DisposeOutputTransformResource(ref entry.YTexture, null, ref failures);
        DisposeOutputTransformResource(ref entry.UvTexture, null, ref failures);
        DisposeOutputTransformResource(ref entry.RgbTexture,
            _testHooks is null ? null : _testHooks.BeforeOutputTransformRgbTextureDisposed, ref failures);
        if (failures is not null)
            throw new AggregateException($"Output transform {entry.Id} cleanup failed; native owner retained for retry.", failures);
    }

    /// <summary>
    /// Releases one resource and clears its slot; a failure is collected and the slot keeps the
    /// resource so a later cleanup can retry it.
    /// </summary>
    private static void DisposeOutputTransformResource<T>(ref T? resource, Action? beforeDispose,
        ref List<Exception>? failures) where T : class, IDisposable
    {
        // A null slot is skipped, so a repeat cleanup retries only the resources that failed
        // before.
        if (resource is null) return;
        try
        {
            beforeDispose?.Invoke();
            resource.Dispose();
            resource = null;
        }
        catch (Exception exception)
        {
            (failures ??= []).Add(exception);
        }
    }
    #endregion

    #region Shared NV12 outputs
    /// <summary>
    /// Returns the raw HRESULT of IDXGIKeyedMutex::AcquireSync (vtable slot 8), so the
    /// WAIT_TIMEOUT success code stays visible; E_POINTER when there is no mutex.
    /// </summary>
    internal static unsafe int AcquireKeyedMutex(IDXGIKeyedMutex? mutex, ulong key, int timeoutMs = 0)
    {
        if (mutex is null || mutex.NativePointer == IntPtr.Zero)
            return unchecked((int)0x80004003);
        nint native = mutex.NativePointer;
        // The unchecked cast turns −1 into uint.MaxValue, the infinite-wait value, while 0 polls
        // without waiting.
        return ((delegate* unmanaged[Stdcall]<nint, ulong, uint, int>)(*(void***)native)[8])(native, key, unchecked((uint)timeoutMs));
    }

    /// <summary>Creates a named shared NV12 texture for the virtual camera; 0 when it cannot be created.</summary>
    internal int AllocateSharedNv12Output(int width, int height, string sharedName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sharedName);
        try
        {
            return AllocateSharedOutput(width, height, VideoSurfaceDescriptor.SdrNv12Bt709Limited, sharedName);
        }
        catch (Exception exception)
        {
            DiagnosticsLogger.Error(nameof(D3D11CompositorDevice), $"Shared NV12 output '{sharedName}' failed: {exception.Message}");
            // 0 never names an output, because ids start at 1.
            return 0;
        }
    }

    /// <summary>Creates an unnamed shared encoder surface; failures propagate.</summary>
    internal int AllocateRequiredSharedVideoOutput(int width, int height, VideoSurfaceDescriptor surface) =>
        AllocateSharedOutput(width, height, surface, null);

    private int AllocateSharedOutput(int width, int height, VideoSurfaceDescriptor surface, string? sharedName)
    {
        // Creation is bracketed by Enter and Exit, with Exit in the finally so every path balances
        // it.
        EnterResourceCreation();
        try
        {
            if (_device == null) return 0;
            // Chroma is half resolution on both axes, so odd sizes such as 1921 are rejected.
            if (width <= 0 || height <= 0 || (width & 1) != 0 || (height & 1) != 0)
                throw new ArgumentException($"Shared outputs need positive even dimensions; got {width}x{height}.");
            bool p010 = surface == VideoSurfaceDescriptor.Hdr10P010Bt2020PqLimited;
            if (!p010 && surface != VideoSurfaceDescriptor.SdrNv12Bt709Limited)
                throw new NotSupportedException($"Shared output surface {surface} is not supported.");
            var output = new SharedNv12Output { Width = width, Height = height, Surface = surface };
            try
            {
                // A keyed mutex and an NT handle let another process open the texture and take
                // turns with the compositor.
                output.Texture = _device.CreateTexture2D(new Texture2DDescription
                {
                    Width = (uint)width,
                    Height = (uint)height,
                    MipLevels = 1,
                    ArraySize = 1,
                    Format = p010 ? Format.P010 : Format.NV12,
                    SampleDescription = new SampleDescription(1, 0),
                    Usage = ResourceUsage.Default,
                    BindFlags = BindFlags.RenderTarget | BindFlags.ShaderResource,
                    MiscFlags = ResourceOptionFlags.SharedKeyedMutex | ResourceOptionFlags.SharedNTHandle
                });
                // On a planar texture the view format selects the plane: one-channel views write
                // Y, and two-channel views write interleaved UV.
                output.YRtv = _device.CreateRenderTargetView(output.Texture, new RenderTargetViewDescription
                {
                    Format = p010 ? Format.R16_UNorm : Format.R8_UNorm,
                    ViewDimension = RenderTargetViewDimension.Texture2D
                });
                output.UVRtv = _device.CreateRenderTargetView(output.Texture, new RenderTargetViewDescription
                {
                    Format = p010 ? Format.R16G16_UNorm : Format.R8G8_UNorm,
                    ViewDimension = RenderTargetViewDimension.Texture2D
                });
                var mutex = output.Texture.QueryInterface<IDXGIKeyedMutex>();
                // A test hook may replace the mutex; otherwise the queried one is kept.
                output.Mutex = _testHooks?.SharedOutputInitializationMutex(mutex) ?? mutex;
                using (var resource = output.Texture.QueryInterface<IDXGIResource1>())
                    output.Handle = resource.CreateSharedHandle(null, Vortice.DXGI.SharedResourceFlags.Read | Vortice.DXGI.SharedResourceFlags.Write, sharedName);
            }
            catch
            {
                // A partly built output is released before the failure propagates.
                DisposeSharedOutput(output);
                throw;
            }
            using var scope = _sharedOutputsLock.EnterScope();
            // Picks the lowest free id: with 1, 2 and 4 in use, the new output gets 3.
            int id = 1;
            while (_sharedOutputs.ContainsKey(id)) id++;
            _sharedOutputs.Add(id, output);
            return id;
        }
        finally
        {
            ExitResourceCreation();
        }
    }

    internal nint GetSharedNv12Handle(int outputId)
    {
        using var scope = _sharedOutputsLock.EnterScope();
        return _sharedOutputs.TryGetValue(outputId, out var output) ? output.Handle : IntPtr.Zero;
    }

    private SharedNv12Output? TryEnterSharedOutputUse(int outputId)
    {
        using var scope = _sharedOutputsLock.EnterScope();
        // Same admission rule as output transforms: entering under the lock cannot race a cleanup
        // that has closed admission.
        if (!_sharedOutputs.TryGetValue(outputId, out var output) || output.AdmissionClosed)
            return null;
        Interlocked.Increment(ref output.InUse);
        return output;
    }

    private static void ExitSharedOutputUse(SharedNv12Output output) =>
        Interlocked.Decrement(ref output.InUse);

    /// <summary>Closes admission, waits for in-flight users and releases the shared output.</summary>
    internal void CleanupSharedNv12(int outputId)
    {
        SharedNv12Output? output;
        using (_sharedOutputsLock.EnterScope())
        {
            if (!_sharedOutputs.TryGetValue(outputId, out output)) return;
            // Shared outputs have no reference count, so a single call closes admission for every
            // user.
            output.AdmissionClosed = true;
        }
        output.CleanupGate.Wait();
        try
        {
            SpinWait.SpinUntil(() => Volatile.Read(ref output.InUse) == 0);
            // The map entry is removed only after disposal, so a throwing disposal leaves the
            // entry for a later cleanup.
            DisposeSharedOutput(output);
            using (_sharedOutputsLock.EnterScope())
                _sharedOutputs.Remove(outputId);
        }
        finally
        {
            output.CleanupGate.Release();
        }
    }

    private static void DisposeSharedOutput(SharedNv12Output output)
    {
        // Each field is nulled after release, so a repeated call skips what is already gone; the
        // texture is released last.
        output.UVRtv?.Dispose();
        output.UVRtv = null;
        output.YRtv?.Dispose();
        output.YRtv = null;
        output.Mutex?.Dispose();
        output.Mutex = null;
        if (output.Handle != IntPtr.Zero)
        {
            CloseHandle(output.Handle);
            output.Handle = IntPtr.Zero;
        }
        output.Texture?.Dispose();
        output.Texture = null;
    }

    /// <summary>Publishes the canvas NV12 planes to a shared output (virtual camera).</summary>
    public bool CopyNv12ToSharedTexture(int outputId, bool flip, Action? beforePublish = null) =>
        CopyNv12RegionToSharedTexture(outputId, -1, -1, 0, 0, flip, beforePublish);

    /// <summary>Publishes a crop of the canvas to a shared output; a negative x means the whole canvas.</summary>
    public bool CopyNv12RegionToSharedTexture(int outputId, int srcX, int srcY, int srcWidth, int srcHeight,
        bool flip, Action? beforePublish = null)
    {
        var output = TryEnterSharedOutputUse(outputId);
        if (output is null)
        {
            // Logged as SurfaceUnavailable, with the crop marker when srcX is non-negative.
            RecordVcamPublicationFailure(null, outputId, "SharedOutputAdmission", GpuFrameSubmissionStatus.SurfaceUnavailable,
                cropSource: srcX >= 0);
            return false;
        }
        try
        {
            // The use count is released in the finally, so a pending cleanup is not left waiting
            // after an exception.
            return CopyNv12ToSharedTextureInUse(output, outputId, null, srcX, srcY, flip, beforePublish,
                srcWidth, srcHeight).IsAccepted;
        }
        finally
        {
            ExitSharedOutputUse(output);
        }
    }

    /// <summary>Submits the frame through an output transform into a pooled encoder surface.</summary>
    internal GpuFrameSubmissionResult SubmitNv12ToSharedTexture(int outputId, int transformId)
    {
        var output = TryEnterSharedOutputUse(outputId);
        if (output is null) return GpuFrameSubmissionResult.SurfaceUnavailable();
        try
        {
            var transform = TryEnterOutputTransform(transformId);
            // A missing or closing transform is reported as DeviceUnavailable.
            if (transform is null) return GpuFrameSubmissionResult.DeviceUnavailable();
            try
            {
                bool canonical = UsesCanonicalOutput(transform);
                // Canonical transforms need the canvas conversion of this exact frame. Others
                // convert on demand, and either way a stale frame gives NotReady.
                if (canonical
                        ? !_hasCurrentNv12Conversion || _nv12ConversionGeneration != _outputFrameGeneration
                        : !EnsureOutputTransformConverted(transform))
                    return GpuFrameSubmissionResult.NotReady();
                return CopyNv12ToSharedTextureInUse(output, outputId, canonical ? null : transform,
                    -1, -1, false, null, 0, 0);
            }
            finally
            {
                ExitOutputTransform(transform);
            }
        }
        finally
        {
            ExitSharedOutputUse(output);
        }
    }

    /// <summary>Logs a rejected virtual-camera publication; only the first few per output are logged.</summary>
    private void RecordVcamPublicationFailure(SharedNv12Output? output, int outputId, string boundary,
        GpuFrameSubmissionStatus? status = null, int? nativeResult = null, Exception? failure = null,
        string? channelId = null, bool cropSource = false)
    {
        // Without an output the count is 1, so admission failures are always logged; per output,
        // only the first 8 rejections are.
        int count = output is null ? 1 : Interlocked.Increment(ref output.PublicationDiagnosticCount);
        if (count > 8) return;
        DiagnosticsLogger.Warn(nameof(D3D11CompositorDevice),
            $"VCam publication rejected: output={outputId} boundary={boundary} status={status?.ToString() ?? "none"}" +
            (nativeResult is { } hr ? $" hr=0x{hr:X8}" : "") + (channelId is null ? "" : $" channel={channelId}") +
            (cropSource ? " crop" : "") + (failure is null ? "" : $": {failure.Message}"));
    }
    #endregion

    #region Canvas generations
    internal (long Sequence, int Width, int Height) CanvasGeometrySnapshot => (_canvas.Sequence, _canvas.Width, _canvas.Height);

    /// <summary>
    /// Set true once the last retained generation has been retired.
    /// </summary>
    internal bool CanvasGeometryCleanupConfirmed { get; private set; }

    /// <summary>Builds a candidate generation at the new size; the returned transaction activates and commits it.</summary>
    internal CanvasGeometryChange PrepareCanvasGeometry(int width, int height)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_device == null) throw new InvalidOperationException("The compositor device is not initialized.");
        // Dimensions must be positive and even for NV12: 1920 × 1080 passes, 1921 × 1080 throws.
        if (width <= 0 || height <= 0 || (width & 1) != 0 || (height & 1) != 0)
            throw new ArgumentException($"NV12 compositor requires positive even dimensions; rejected {width}x{height}.");
        // One change at a time: a pending change or any still-retained generation blocks a new
        // one.
        if (_canvasGeometryChange is not null || _retainedCanvasGenerations.Count != 0)
            throw new InvalidOperationException("A canvas geometry change is already pending.");
        CanvasGeometryCleanupConfirmed = false;
        // The candidate's sequence is one past the current canvas's sequence.
        var candidate = new CanvasGeneration(width, height, _canvas.Sequence + 1);
        EnterResourceCreation();
        try
        {
            candidate.Initialize(_device, SceneHdr10Output is not null, retained: true, transitions: true,
                _testHooks?.CanvasGeometryStage);
        }
        catch
        {
            // A failed initialization disposes the candidate, so nothing is retained.
            candidate.Dispose();
            throw;
        }
        finally
        {
            ExitResourceCreation();
        }
        // Retained before the transaction is handed out, so Cleanup disposes the candidate even
        // when it is never activated.
        _retainedCanvasGenerations.Add(candidate);
        var change = new CanvasGeometryChange(this);
        _canvasGeometryChange = change;
        return change;
    }

    private void RetainCanvasGeneration(CanvasGeneration generation) => _retainedCanvasGenerations.Add(generation);

    private void ReleaseCanvasGeneration(CanvasGeneration generation) => _retainedCanvasGenerations.Remove(generation);

    /// <summary>Disposes a retained generation; on failure it stays retained for device cleanup.</summary>
    private void RetireCanvasGeneration(CanvasGeneration generation)
    {
        // The flag is cleared first. If Dispose throws, the generation stays retained and the flag
        // stays false, because removal and the recount come after it.
        CanvasGeometryCleanupConfirmed = false;
        generation.Dispose();
        _retainedCanvasGenerations.Remove(generation);
        CanvasGeometryCleanupConfirmed = _retainedCanvasGenerations.Count == 0;
    }

    /// <summary>True when the published scene target can be copied and mapped for reading.</summary>
    internal bool ProbeCanvasReadback()
    {
        var texture = RenderTarget;
        if (_context == null || _staging == null || texture == null) return false;
        try
        {
            using var scope = EnterImmediateContextScope();
            _context.CopyResource(_staging, texture);
            // A read map with no flags waits for the copy, so true means the copy finished and the
            // staging texture could be mapped.
            _context.Map(_staging, 0, MapMode.Read);
            _context.Unmap(_staging, 0);
            return true;
        }
        catch (SharpGen.Runtime.SharpGenException)
        {
            return false;
        }
    }
    #endregion

    #region Cleanup
    private void CleanupVCamOutputTextures()
    {
        List<Exception>? failures = null;
        // Views are released before their textures. Failed slots keep their resource, and all
        // failures are thrown together.
        DisposeOutputTransformResource(ref _canvas.VcamYRtv, null, ref failures);
        DisposeOutputTransformResource(ref _canvas.VcamUVRtv, null, ref failures);
        DisposeOutputTransformResource(ref _canvas.VcamRtNv12, null, ref failures);
        DisposeOutputTransformResource(ref _canvas.VcamStagingNv12, null, ref failures);
        if (failures is not null)
            throw new AggregateException("VCam output texture cleanup failed.", failures);
    }

    /// <summary>
    /// Releases every native object the compositor owns. Each release is attempted; failures are
    /// logged so the rest still run.
    /// </summary>
    private void Cleanup()
    {
        var failures = new List<Exception>();
        // Collects failures instead of stopping, so one failed release does not skip the rest.
        void Attempt(Action release)
        {
            try { release(); }
            catch (Exception exception) { failures.Add(exception); }
        }

        // The state is cleared first, so nothing is still bound to the pipeline when objects are
        // released.
        Attempt(() => _context?.ClearState());
        Attempt(CleanupAllVcamFilterChannels);
        int[] outputIds;
        // Ids are copied under the lock because CleanupSharedNv12 takes the same lock and removes
        // entries.
        using (_sharedOutputsLock.EnterScope())
            outputIds = [.. _sharedOutputs.Keys];
        foreach (int id in outputIds)
            Attempt(() => CleanupSharedNv12(id));
        OutputTransformEntry[] transforms;
        using (_outputTransformsLock.EnterScope())
        {
            // The maps are emptied under the lock and the entries disposed outside it, regardless
            // of outstanding references.
            transforms = [.. _outputTransforms.Values];
            _outputTransforms.Clear();
            _outputTransformIds.Clear();
        }
        foreach (var transform in transforms)
            Attempt(() => DisposeOutputTransformEntry(transform));
        foreach (var entry in _sourceTextureCache.Values) Attempt(entry.Dispose);
        _sourceTextureCache.Clear();
        foreach (var entry in _nv12SourceCache.Values) Attempt(entry.Dispose);
        _nv12SourceCache.Clear();
        foreach (var entry in _uyvySourceCache.Values) Attempt(entry.Dispose);
        _uyvySourceCache.Clear();
        foreach (var entry in _bgraCopyCache.Values) Attempt(entry.Dispose);
        _bgraCopyCache.Clear();
        foreach (var entry in _bgraDirectSrvCache.Values) Attempt(entry.Dispose);
        _bgraDirectSrvCache.Clear();
        foreach (var entry in _sharedBgraCache.Values) Attempt(entry.Dispose);
        _sharedBgraCache.Clear();
        _sourceCacheBytes = 0;
        Attempt(DisposeElementClips);
        CleanupImageRasterizer(failures);
        Attempt(DisposeHdrSceneResources);
        Attempt(() => _videoFilterIntermediatePool?.Dispose());
        _videoFilterIntermediatePool = null;
        Attempt(() => _hdrVideoIntermediatePool?.Dispose());
        _hdrVideoIntermediatePool = null;
        _bgraUploadSrv?.Dispose(); _bgraUploadSrv = null;
        _bgraUploadTex?.Dispose(); _bgraUploadTex = null;
        _nv12CopyYSrv?.Dispose(); _nv12CopyYSrv = null;
        _nv12CopyUVSrv?.Dispose(); _nv12CopyUVSrv = null;
        _nv12CopyTex?.Dispose(); _nv12CopyTex = null;
        // Iterates over a copy and skips the active canvas, which is disposed once below after the
        // retained list is cleared.
        foreach (var generation in _retainedCanvasGenerations.ToArray())
        {
            if (ReferenceEquals(generation, _canvas)) continue;
            Attempt(generation.Dispose);
        }
        _retainedCanvasGenerations.Clear();
        Attempt(_canvas.Dispose);

        IDisposable?[] pipeline =
        [
            _quadVS, _bgraCopyPS, _nv12ToRgbaPS, _uyvyToRgbaPS, _colorCorrectRgbaPS, _projectionGridPS, _transitionPS,
            _mediaNv12ArrayPS, _mediaNv12TexturePS, _mediaP010Hdr10ArrayPS,
            _outputScaleBilinearPS, _outputScaleBilinearLowResolutionPS, _outputScaleBicubicPS, _outputScaleLanczosPS, _outputScaleAreaPS,
            _rgbaToNv12CS, _cameraPlaneNormalizeCS,
            _sourceCB, _uyvyCB, _filterCB, _outputScaleCB, _transitionCB, _cameraPlaneCB, _mediaToneMapCB,
            _alphaBlend, _premulAlphaBlend, _inverseMaskBlend, _sampler, _rasterizer, _quadDepthStencil,
            _contextMultithread
        ];
        // Null entries are skipped by the null-conditional call.
        foreach (var resource in pipeline)
            Attempt(() => resource?.Dispose());
        _quadVS = null; _bgraCopyPS = _nv12ToRgbaPS = _uyvyToRgbaPS = _colorCorrectRgbaPS = _projectionGridPS = _transitionPS = null;
        _mediaNv12ArrayPS = _mediaNv12TexturePS = _mediaP010Hdr10ArrayPS = null;
        _outputScaleBilinearPS = _outputScaleBilinearLowResolutionPS = _outputScaleBicubicPS = _outputScaleLanczosPS = _outputScaleAreaPS = null;
        _rgbaToNv12CS = _cameraPlaneNormalizeCS = null;
        _sourceCB = _uyvyCB = _filterCB = _outputScaleCB = _transitionCB = _cameraPlaneCB = _mediaToneMapCB = null;
        _alphaBlend = _premulAlphaBlend = _inverseMaskBlend = null;
        _sampler = null; _rasterizer = null; _quadDepthStencil = null; _contextMultithread = null;
        _hasWrittenFilterCB = false;

        // The device and context belong to the shared-device lease; releasing it drops them.
        _context = null;
        _device = null;
        Attempt(() => _sharedDeviceLease?.Dispose());
        _sharedDeviceLease = null;
        // Completion is reported only when no release failed; the failures are logged afterwards,
        // one by one.
        _cleanupCompleted = failures.Count == 0;
        foreach (var failure in failures)
            DiagnosticsLogger.Error("D3D11CompositorDevice", failure);
    }
    #endregion
}
