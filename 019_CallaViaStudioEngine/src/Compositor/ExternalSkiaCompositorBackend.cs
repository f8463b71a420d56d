/*
 * Wraps a GPU context owned by the caller for the readback compositor base. The context is checked
 * before the base constructor receives it and is passed with ownsContext false. Every native
 * operation runs inside a scope from the caller's factory, and disposal releases nothing native.
 */
using SkiaSharp;

namespace CallaVia.Studio.Engine.Compositor;

public sealed class ExternalSkiaCompositorBackend : SkiaReadbackCompositorBackend
{
    private readonly Func<IDisposable> _nativeScope;

    public ExternalSkiaCompositorBackend(GRContext context,
        Func<IDisposable> nativeScope,
        CompositorRenderAccess? renderAccess = null) : base(
        ValidateContext(context, nativeScope, renderAccess),
        ownsContext: false,
        renderAccess)
    {
        _nativeScope = nativeScope;
    }

    /// <summary>
    /// Static so the checks finish before the base constructor runs. The abandoned check is made
    /// while the caller's native scope is held, and the scope is released before the context is
    /// returned.
    /// </summary>
    private static GRContext ValidateContext(
        GRContext context,
        Func<IDisposable> nativeScope,
        CompositorRenderAccess? renderAccess)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(nativeScope);
        renderAccess?.VerifyAccess();
        ObjectDisposedException.ThrowIf(context.Handle == IntPtr.Zero, context);
        using var scope = nativeScope();
        if (context.IsAbandoned)
            throw new InvalidOperationException("The external Skia context was lost.");
        return context;
    }

    protected override IDisposable BeginNativeScope()
    {
        return _nativeScope();
    }

    protected override void DisposeNative()
    {
    }
}
