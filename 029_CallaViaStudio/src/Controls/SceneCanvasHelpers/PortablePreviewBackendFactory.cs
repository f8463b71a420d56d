/*
 * Builds a compositor backend for the preview canvas on the Skia GPU context it is given. Create
 * checks its arguments, runs the caller's access check, rejects a lost native context, takes
 * render access on the calling thread, logs that native import is unavailable, and returns an
 * external Skia backend over the shared context.
 */
using Avalonia.OpenGL;
using Avalonia.Platform;
using SkiaSharp;
using CallaVia.Studio.Engine.Compositor;
using CallaVia.Studio.Engine.Diagnostics;

namespace CallaVia.Studio.Controls.SceneCanvasHelpers;

internal static class PortablePreviewBackendFactory
{
    /// <summary>
    /// Ignores both arguments and returns false, so every context reports program import as
    /// unsupported.
    /// </summary>
    internal static bool SupportsProgramImport(
        GRContext context,
        IPlatformGraphicsContext? nativeContext) => false;

    internal static ICompositorBackend Create(
        GRContext context,
        IPlatformGraphicsContext nativeContext,
        Func<IDisposable> nativeScope,
        Action verifyOwnerAccess)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(nativeContext);
        ArgumentNullException.ThrowIfNull(nativeScope);
        ArgumentNullException.ThrowIfNull(verifyOwnerAccess);

        // Runs before the lost-context check, so a failure raised by this callback surfaces before
        // the native context is inspected.
        verifyOwnerAccess();
        if (nativeContext.IsLost)
        {
            throw new InvalidOperationException(
                "The Avalonia GPU context was lost before preview initialization.");
        }

        var renderAccess = CompositorRenderAccess.ForCurrentThread();
        DiagnosticsLogger.Log(
            "PortablePreview",
            $"Native input import unavailable for {nativeContext.GetType().Name}/{context.Backend}; same-context preview retains CPU-demand source fallback.");
        return new ExternalSkiaCompositorBackend(context, nativeScope, renderAccess);
    }
}
