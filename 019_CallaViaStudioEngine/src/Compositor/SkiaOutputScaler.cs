/*
 * Scales a rendered output image to a fixed size on the GPU by drawing one full-target rectangle
 * with a runtime shader built by SkiaOutputScaleShader. The constructor compiles the kernel, sets
 * the source-to-destination ratio and acquires a source lease. Draw prepares each incoming image
 * through that lease, binds it to the kernel's child slots, draws, and then unbinds. The first
 * quarantine-class or cleanup failure is recorded, and from then on Draw and Dispose rethrow it on
 * entry.
 */
using System.Runtime.ExceptionServices;
using SkiaSharp;
using CallaVia.Studio.Engine.Output;

namespace CallaVia.Studio.Engine.Compositor;

/// <summary>
/// GPU scaler whose source is a graph-owned output lease. The graph
/// lifetime, not the scaler, owns the upstream render surface.
/// </summary>
internal sealed partial class SkiaOutputScaler : IDisposable
{
    private readonly GRContext _context;
    private readonly CompositorRenderAccess _renderAccess;
    private readonly int _width;
    private readonly int _height;
    /// <summary>
    /// Acquired last in the constructor, so a failed construction never holds a lease; released in
    /// DisposeResources.
    /// </summary>
    private SkiaOutputScaleSource.Lease _sourceLease;
    private SkiaRuntimeShaderProgram? _program;
    private SKPaint? _paint;
    private ExceptionDispatchInfo? _cleanupFailure;
    private bool _disposed;
    /// <summary>
    /// Child slot indices in the compiled program; -1 means the kernel does not sample that child.
    /// </summary>
    private int _nearestChild = -1, _linearChild = -1;

    internal SkiaOutputScaler(
        SkiaOutputScaleSource source,
        int width,
        int height,
        OutputScaleKernel kernel)
    {
        ArgumentNullException.ThrowIfNull(source);
        _renderAccess = source.RenderAccess;
        _renderAccess.VerifyAccess();
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(width);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(height);
        _context = source.Context;
        EnsureContext();
        if (_context is not null)
        {
        if (width > _context.MaxTextureSize || height > _context.MaxTextureSize)
            throw new ArgumentOutOfRangeException(nameof(width), "Output scaling geometry exceeds the GPU texture limit.");
        }
        _width = width;
        _height = height;
        // Mirrors the child declarations chosen by SkiaOutputScaleShader.Create, so ChildIndex is
        // asked only for names the shader declares.
        bool needsNearest = kernel is OutputScaleKernel.Nearest or OutputScaleKernel.Bicubic or OutputScaleKernel.Lanczos;
        bool needsLinear = kernel is OutputScaleKernel.Bilinear or OutputScaleKernel.BilinearLowResolution;
        string shader = SkiaOutputScaleShader.Create(
            kernel, source.Width, source.Height, width, height, source.ColorPlan.IsHdr);
        try
        {
            // Compilation failures surface as NotSupportedException, keeping the original as the
            // inner exception.
            try { _program = new(shader, $"Output scale {kernel}"); }
            catch (InvalidOperationException exception) { throw new NotSupportedException(exception.Message, exception); }
            // Source size over destination size per axis; 1920x1080 to 1280x720 gives (1.5, 1.5).
            _program.SetUniform("sourceScale", [
                source.Width / (float)width,
                source.Height / (float)height
            ]);
            if (needsNearest)
                _nearestChild = _program.ChildIndex("nearestSource");
            if (needsLinear)
                _linearChild = _program.ChildIndex("linearSource");
            _paint = new() { IsAntialias = false, BlendMode = SKBlendMode.Src };
            _sourceLease = source.Acquire();
        }
        catch (Exception exception)
        {
            // If releasing partial resources also fails, both exceptions are combined and recorded
            // for later calls; otherwise the original is rethrown unchanged.
            try { DisposeResources(); }
            catch (Exception cleanup)
            {
                CompositorRenderCleanupException aggregate = new(exception, cleanup);
                throw RememberCleanupFailure(aggregate);
            }
            throw;
        }
    }

    internal void Draw(SKCanvas target, SKImage source)
    {
        _renderAccess.VerifyAccess();
        _cleanupFailure?.Throw();
        ObjectDisposedException.ThrowIf(_disposed, this);
        EnsureContext();
        ArgumentNullException.ThrowIfNull(target);
        ObjectDisposedException.ThrowIf(target.Handle == 0, target);
        // A target without a context, or on another context, fails this comparison and is
        // rejected.
        if (target.Context?.Handle != _context?.Handle)
            throw new ArgumentException("The output target must belong to the scaler's graphics context.", nameof(target));
        Exception? failure = null;
        bool clean = true;
        try
        {
            SkiaFrameSource frame = _sourceLease.PrepareImage(source)!;
            BindKernel(frame);
            target.DrawRect(0, 0, _width, _height, _paint!);
            // Rechecked after drawing, since the context can be abandoned during the draw call.
            EnsureContext();
        }
        catch (Exception exception)
        {
            failure = exception;
            // Quarantine-class failures leave the paint bound and are recorded so later calls
            // throw; other exceptions propagate after the finally block unbinds the shader.
            if (CompositorResourceQuarantine.RequiresQuarantine(exception))
            {
                clean = false;
                throw RememberCleanupFailure(exception);
            }
            throw;
        }
        finally
        {
            try
            {
                if (clean)
                    ReleaseFrameBindings();
            }
            catch (Exception cleanup)
            {
                // A cleanup failure replaces a clean exit; when a draw failure is already
                // propagating, both are wrapped together.
                Exception aggregate = failure is null
                    ? cleanup
                    : new CompositorRenderCleanupException(failure, cleanup);
                throw RememberCleanupFailure(aggregate);
            }
        }
    }

    /// <summary>
    /// Binds the frame to the kernel's children, point-sampled for the nearest child and linearly
    /// for the linear one, and sets the resulting shader on the paint.
    /// </summary>
    private void BindKernel(SkiaFrameSource frame)
    {
        // The array is sized to every child; slots for children the kernel does not sample keep a
        // zero handle. The local child shaders and program shader are disposed when the method
        // returns.
        var children = new nint[_program!.ChildCount];
        using var nearest = frame.CreateShader(false, new SKSamplingOptions(SKFilterMode.Nearest));
        using var linear = frame.CreateShader(false, new SKSamplingOptions(SKFilterMode.Linear));
        if (_nearestChild >= 0) children[_nearestChild] = nearest.Handle;
        if (_linearChild >= 0) children[_linearChild] = linear.Handle;
        using var shader = _program.CreateShader(children);
        SkiaNativeShaders.Bind(_paint!, shader);
    }

    private void ReleaseFrameBindings()
    {
        if (_paint is not null)
            _paint.Shader = null;
    }

    private void EnsureContext()
    {
        if (_context is not null)
        {
            if (_context.Handle == 0 || _context.IsAbandoned)
                throw new InvalidOperationException("Output scaling requires a live GPU context.");
        }
    }

    private Exception RememberCleanupFailure(Exception failure)
    {
        // ??= keeps only the first failure: quarantine-class exceptions are stored as is, others
        // are wrapped, and the stored exception, not necessarily the argument, is returned for
        // throwing.
        _cleanupFailure ??= ExceptionDispatchInfo.Capture(
            CompositorResourceQuarantine.RequiresQuarantine(failure)
                ? failure
                : new CompositorRenderCleanupException(failure));
        CompositorResourceQuarantine.Retain(this, _cleanupFailure.SourceException);
        return _cleanupFailure.SourceException;
    }

    public void Dispose()
    {
        _renderAccess.VerifyAccess();
        // Once a failure is recorded Dispose throws on every call, and _disposed is set only after
        // resources are released without error.
        _cleanupFailure?.Throw();
        if (_disposed) return;
        try { DisposeResources(); }
        catch (Exception exception) { throw RememberCleanupFailure(exception); }
        _disposed = true;
    }

    private void DisposeResources()
    {
        // The shader is unbound before the paint and program are disposed, and each field is
        // nulled as it goes so a repeated call skips what is already released.
        ReleaseFrameBindings();
        _paint?.Dispose(); _paint = null;
        _program?.Dispose(); _program = null;
        _sourceLease?.Dispose(); _sourceLease = null;
    }
}
