/*
 * Shares one converted copy of a Program image among counted leases. Each Lease forwards
 * PrepareImage to the owner, which checks geometry, color format and graphics context. An HDR
 * image is then passed through unchanged; an SDR image is drawn into a premultiplied linear
 * RgbaF16 surface, and that surface is reused while the same image and generation hold.
 * InvalidateFrame raises the generation so the next prepare redraws into the same surface, and
 * releasing the last lease disposes the surface, paint and color space. A cleanup failure is
 * captured once and rethrown by every later state-checked call, while the diagnostic counters stay
 * readable.
 */
#pragma warning disable CS1591
using SkiaSharp;
using System.Runtime.ExceptionServices;
using CallaVia.Studio.Engine.Output;

namespace CallaVia.Studio.Engine.Compositor;

/// <summary>Owns one retained Program image and its premultiplied linear F16 surface.</summary>
internal sealed class SkiaOutputScaleSource : IDisposable
{
    SKSurface? _surface;
    SKColorSpace? _colorSpace;
    SKPaint? _paint;
    SKImageInfo _info;
    SKImage? _original;
    long _generation;
    /// <summary>
    /// Starts at -1, which _generation (starting at 0 and only incremented) never equals, so the
    /// first prepare always draws.
    /// </summary>
    long _preparedGeneration = -1;
    long _conversionCount;
    long _surfaceAllocationCount;
    int _consumers;
    /// <summary>
    /// Set only by RememberCleanupFailure; VerifyState and Dispose rethrow it, which locks the
    /// source after any failed cleanup.
    /// </summary>
    ExceptionDispatchInfo? _cleanupFailure;
    bool _disposed;

    internal SkiaOutputScaleSource(
        GRContext? context,
        CompositorRenderAccess renderAccess,
        int width,
        int height,
        OutputColorPlan? colorPlan = null)
    {
        ArgumentNullException.ThrowIfNull(renderAccess);
        renderAccess.VerifyAccess();
        SkiaFilterChain.ValidateIntermediateGeometry(width, height, null);
        Context = context;
        ColorPlan = colorPlan ?? OutputColorPlan.Resolve(null);
        RenderAccess = renderAccess;
        Width = width;
        Height = height;
    }

    internal GRContext? Context { get; }
    internal OutputColorPlan ColorPlan { get; }
    internal CompositorRenderAccess RenderAccess { get; }
    internal int Width { get; }
    internal int Height { get; }

    internal int ActiveConsumers
    {
        get
        {
            VerifyDiagnosticAccess();
            return _consumers;
        }
    }

    internal long ConversionCount
    {
        get
        {
            VerifyDiagnosticAccess();
            return _conversionCount;
        }
    }

    internal long SurfaceAllocationCount
    {
        get
        {
            VerifyDiagnosticAccess();
            return _surfaceAllocationCount;
        }
    }

    internal long AllocatedPixelBytes
    {
        get
        {
            VerifyDiagnosticAccess();
            // RgbaF16 stores four 16-bit channels, 8 bytes per pixel, the same as sizeof(long);
            // 1920 by 1080 gives 16,588,800 bytes. The value is zero until a surface exists and
            // again after release.
            return _surface is null ? 0 : (long)Width * Height * sizeof(long);
        }
    }

    /// <summary>Leases the source without copying until a channel needs pixels.</summary>
    internal Lease Acquire()
    {
        VerifyState();
        var lease = new Lease(this);
        // If the checked increment overflows, the exception escapes before the lease is returned,
        // so the count never covers an unreturned lease.
        _consumers = checked(_consumers + 1);
        return lease;
    }

    /// <summary>Invalidates pixels after a renderer purge without disposing active outputs.</summary>
    internal void InvalidateFrame()
    {
        VerifyState();
        // A new generation makes the cache test in PrepareImage fail, so the next call redraws
        // into the retained surface instead of reallocating it.
        _generation = checked(_generation + 1);
        try
        {
            ReleaseImage();
        }
        catch (Exception failure)
        {
            throw RememberCleanupFailure(failure);
        }
    }

    private SkiaFrameSource PrepareImage(SKImage original)
    {
        VerifyState();
        EnsureContext();
        ArgumentNullException.ThrowIfNull(original);
        // A zero handle means the SKImage has already been disposed.
        ObjectDisposedException.ThrowIf(original.Handle == 0, original);
        if (original.Width != Width || original.Height != Height)
            throw new ArgumentException("Source geometry must exactly match the linear Program source.", nameof(original));
        if (ColorPlan.IsHdr)
        {
            _colorSpace ??= SKColorSpace.CreateSrgbLinear();
            if (original.ColorType != SKColorType.RgbaF16 ||
                original.AlphaType != SKAlphaType.Premul ||
                original.ColorSpace is not { } sourceSpace ||
                !SKColorSpace.Equal(sourceSpace, _colorSpace))
                throw new ArgumentException(
                    "HDR output scaling requires premultiplied linear Rec.709 RGBA16F pixels.",
                    nameof(original));
        }
        else if ((original.AlphaType is not (SKAlphaType.Premul or SKAlphaType.Opaque)) ||
                 original.ColorSpace?.IsSrgb != true)
            throw new ArgumentException("Output scaling requires premultiplied or opaque sRGB source pixels.", nameof(original));
        // A GPU source must be a texture valid in this exact context, while raster mode, checked
        // next, rejects any texture.
        if (Context is not null &&
            (!original.IsTextureBacked || !original.IsValid(Context)))
            throw new ArgumentException(
                "The Program source must be a texture in its own graphics context.",
                nameof(original));
        if (Context is null && original.IsTextureBacked)
            throw new ArgumentException("Raster scaling cannot import a GPU source texture.", nameof(original));
        if (ColorPlan.IsHdr)
        {
            // HDR input already has the target format, so no surface is allocated and
            // ConversionCount does not change.
            return original;
        }
        // Cache hit: the surface exists, no invalidation has happened since the last draw, and the
        // caller passed the same image instance.
        if (_surface is not null && _preparedGeneration == _generation && ReferenceEquals(_original, original))
            return SkiaFrameSource.FromSurface(_surface, Context, in _info);
        try
        {
            ReleaseImage();
        }
        catch (Exception failure)
        {
            throw RememberCleanupFailure(failure);
        }
        try
        {
            EnsureSurface();
            // Because the geometries match, Nearest sampling at the origin with the Src blend and
            // no antialiasing copies each pixel one to one. It also overwrites earlier contents
            // instead of blending over them, while converting into the linear F16 surface.
            _surface!.Canvas.DrawImage(
                original,
                0,
                0,
                new SKSamplingOptions(SKFilterMode.Nearest),
                _paint);
            // Checked again after drawing so that a context lost during the draw is reported
            // before the cache is marked valid.
            EnsureContext();
            _conversionCount = checked(_conversionCount + 1);
            _preparedGeneration = _generation;
            _original = original;
            return SkiaFrameSource.FromSurface(_surface, Context, in _info);
        }
        catch (Exception failure)
        {
            // On failure every resource is dropped so the next prepare starts fresh. If dropping
            // fails too, both exceptions are combined and remembered, which locks the source.
            try
            {
                DisposeResources();
            }
            catch (Exception cleanupFailure)
            {
                var aggregate = new CompositorRenderCleanupException(failure, cleanupFailure);
                throw RememberCleanupFailure(aggregate);
            }
            throw;
        }
    }

    private void EnsureSurface()
    {
        if (_surface is not null) return;
        // Rejected before allocation because neither dimension may exceed the GPU texture limit.
        if (Context is not null &&
            (Width > Context.MaxTextureSize || Height > Context.MaxTextureSize))
            throw new ArgumentOutOfRangeException(
                nameof(Width),
                "Linear source geometry exceeds the GPU texture limit.");
        _colorSpace ??= SKColorSpace.CreateSrgbLinear();
        _paint ??= new SKPaint { IsAntialias = false, BlendMode = SKBlendMode.Src };
        _info = new SKImageInfo(
            Width,
            Height,
            SKColorType.RgbaF16,
            SKAlphaType.Premul,
            _colorSpace);
        // A raster surface is made when there is no context; otherwise a budgeted GPU surface with
        // no multisampling and a top-left origin is made.
        _surface = Context is null
            ? SKSurface.Create(_info)
            : SKSurface.Create(
                Context,
                budgeted: true,
                _info,
                sampleCount: 0,
                GRSurfaceOrigin.TopLeft);
        if (_surface is null)
            throw new NotSupportedException(
                "The compositor cannot allocate a linear F16 Program surface.");
        _surfaceAllocationCount = checked(_surfaceAllocationCount + 1);
        // For raster mode both sides are null and match; for GPU mode the new surface must report
        // the same context handle.
        if (_surface.Context?.Handle != Context?.Handle)
            throw new InvalidOperationException(
                "The linear Program surface must belong to its requested GPU context.");
    }

    private void Release()
    {
        VerifyState();
        if (_consumers <= 0)
            throw new InvalidOperationException(
                "A linear Program source claim was released without admission.");
        // The last consumer frees the shared resources before the count drops. If that disposal
        // throws, the count stays at one and the failure is remembered.
        if (_consumers == 1)
        {
            try
            {
                DisposeResources();
            }
            catch (Exception failure)
            {
                throw RememberCleanupFailure(failure);
            }
        }
        _consumers--;
    }

    private void ReleaseImage()
    {
        // Only clears the cache key; the surface stays allocated for reuse.
        _original = null;
        _preparedGeneration = -1;
    }

    private void EnsureContext()
    {
        if (Context is not null &&
            (Context.Handle == 0 || Context.IsAbandoned))
            throw new InvalidOperationException(
                "Linear Program processing requires a live GPU context.");
    }

    private void VerifyState()
    {
        RenderAccess.VerifyAccess();
        _cleanupFailure?.Throw();
        ObjectDisposedException.ThrowIf(_disposed, this);
    }

    private void VerifyDiagnosticAccess()
    {
        // Read-only diagnostics are permitted to observe strict-cleanup quarantine;
        // method 'VerifyState' would intentionally rethrow the retained cleanup result.
        RenderAccess.VerifyAccess();
    }

    private Exception RememberCleanupFailure(Exception failure)
    {
        // The ??= keeps only the first failure. Failures that need quarantine are kept as they
        // are, and all others are wrapped in a cleanup exception before this source is handed to
        // the quarantine.
        _cleanupFailure ??= ExceptionDispatchInfo.Capture(
            CompositorResourceQuarantine.RequiresQuarantine(failure)
                ? failure
                : new CompositorRenderCleanupException(failure));
        CompositorResourceQuarantine.Retain(this, _cleanupFailure.SourceException);
        return _cleanupFailure.SourceException;
    }

    private void DisposeResources()
    {
        ReleaseImage();
        _surface?.Dispose();
        _surface = null;
        _paint?.Dispose();
        _paint = null;
        _colorSpace?.Dispose();
        _colorSpace = null;
    }

    /// <summary>
    /// Refuses while any lease is active, and is a no-op once disposed, unless a remembered cleanup
    /// failure is rethrown first.
    /// </summary>
    public void Dispose()
    {
        RenderAccess.VerifyAccess();
        _cleanupFailure?.Throw();
        if (_disposed) return;
        if (_consumers != 0)
            throw new InvalidOperationException(
                "Release all scaled Program channels before disposing their shared source.");
        try
        {
            DisposeResources();
        }
        catch (Exception failure)
        {
            throw RememberCleanupFailure(failure);
        }
        _disposed = true;
    }

    /// <summary>One counted claim on the shared source.</summary>
    internal sealed class Lease : IDisposable
    {
        readonly SkiaOutputScaleSource _owner;
        bool _disposed;

        internal Lease(SkiaOutputScaleSource owner)
        {
            _owner = owner;
        }

        internal SkiaFrameSource PrepareImage(SKImage original)
        {
            _owner.RenderAccess.VerifyAccess();
            // The lease checks only its own flag here; the owner's PrepareImage checks the shared
            // state.
            ObjectDisposedException.ThrowIf(_disposed, this);
            return _owner.PrepareImage(original);
        }

        public void Dispose()
        {
            _owner.RenderAccess.VerifyAccess();
            // A repeated dispose returns early, so the owner count drops once per lease. The flag
            // is set only after Release succeeds.
            if (_disposed)
                return;
            _owner.Release();
            _disposed = true;
        }
    }
}
#pragma warning restore CS1591
