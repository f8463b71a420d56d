/*
 * Creates Skia shaders by calling libSkiaSharp's C entry points directly and returns each one as a
 * SkiaNativeShader that owns one native reference. Image, Surface and Runtime build image, raw
 * image and runtime-effect shaders. Bind and BindDisplaySource attach a shader to a paint, and the
 * caller then releases its own reference with Dispose, usually through using. Each wrapper rejects
 * zero handles before the native call and uses GC.KeepAlive so a finalizer cannot free a managed
 * object's handle while the call is still running. A zero handle from any native creation call
 * becomes an InvalidOperationException.
 */
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using SkiaSharp;

namespace CallaVia.Studio.Engine.Compositor;

/// <summary>
/// An owning shader reference released by its creator, never by a paint.
/// </summary>
internal ref struct SkiaNativeShader
{
    /// <summary>
    /// Takes over one native reference; a zero handle means nothing is owned.
    /// </summary>
    internal SkiaNativeShader(nint handle)
    {
        Handle = handle;
    }

    internal nint Handle { get; private set; }

    /// <summary>
    /// Handle is cleared before the unref, so repeated Dispose calls release the reference only
    /// once.
    /// </summary>
    public void Dispose()
    {
        var handle = Handle;
        Handle = 0;
        if (handle != 0)
        {
            SkiaNativeShaders.Unref(handle);
        }
    }
}

/// <summary>
/// Direct native shader bridge to libSkiaSharp.
/// </summary>
internal static partial class SkiaNativeShaders
{
    /// <summary>
    /// Handles are passed as raw pointers, and a null local matrix means no extra transform.
    /// </summary>
    [LibraryImport("libSkiaSharp", EntryPoint = "sk_image_make_shader")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    private static unsafe partial nint MakeImageShaderNative(
        nint image,
        SKShaderTileMode tileX,
        SKShaderTileMode tileY,
        SKSamplingOptions* sampling,
        SKMatrix* localMatrix);

    [LibraryImport("libSkiaSharp", EntryPoint = "sk_image_make_raw_shader")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    private static unsafe partial nint MakeRawImageShaderNative(
        nint image,
        SKShaderTileMode tileX,
        SKShaderTileMode tileY,
        SKSamplingOptions* sampling,
        SKMatrix* localMatrix);

    [LibraryImport("libSkiaSharp", EntryPoint = "sk_runtimeeffect_make_shader")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    private static unsafe partial nint MakeRuntimeShaderNative(
        nint effect,
        nint uniforms,
        nint* children,
        nuint childCount,
        SKMatrix* localMatrix);

    [LibraryImport("libSkiaSharp", EntryPoint = "sk_surface_new_image_snapshot")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    private static partial nint SnapshotNative(nint surface);

    [LibraryImport("libSkiaSharp", EntryPoint = "sk_image_unref")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    private static partial void UnrefImageNative(nint image);

    [LibraryImport("libSkiaSharp", EntryPoint = "sk_paint_set_shader")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    private static partial void SetShaderNative(nint paint, nint shader);

    [LibraryImport("libSkiaSharp", EntryPoint = "sk_shader_unref")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    private static partial void UnrefShaderNative(nint shader);

    internal static unsafe SkiaNativeShader Image(
        SKImage image,
        bool raw,
        SKSamplingOptions sampling)
    {
        ArgumentNullException.ThrowIfNull(image);
        // A zero handle means the managed wrapper has already been disposed.
        ObjectDisposedException.ThrowIf(image.Handle == 0, image);

        try
        {
            // sampling is a by-value parameter on this method's stack, so its address stays valid
            // for the native call without pinning.
            return new SkiaNativeShader(MakeImageShader(image.Handle, raw, &sampling));
        }
        finally
        {
            // Keeps image from being finalized, which would free its handle, before the native
            // call has finished.
            GC.KeepAlive(image);
        }
    }

    /// <summary>Creates a shader over a transient snapshot of the surface.</summary>
    internal static unsafe SkiaNativeShader Surface(
        SKSurface surface,
        bool raw,
        SKSamplingOptions sampling)
    {
        ArgumentNullException.ThrowIfNull(surface);
        ObjectDisposedException.ThrowIf(surface.Handle == 0, surface);
        // The snapshot is taken through the C API, so its reference is released here rather than
        // by a managed SKImage.
        nint snapshot = 0;
        try
        {
            snapshot = SnapshotNative(surface.Handle);
            if (snapshot == 0)
            {
                throw new InvalidOperationException(
                    "Skia could not snapshot the render target.");
            }

            // The shader holds its own reference to the snapshot image, so releasing this method's
            // reference in finally leaves the shader usable.
            return new SkiaNativeShader(MakeImageShader(snapshot, raw, &sampling));
        }
        finally
        {
            // The nested finally keeps the surface alive even if the unref throws.
            try
            {
                if (snapshot != 0)
                    UnrefImageNative(snapshot);
            }
            finally
            {
                GC.KeepAlive(surface);
            }
        }
    }

    internal static unsafe SkiaNativeShader Runtime(
        SKRuntimeEffect effect,
        SKData uniforms,
        ReadOnlySpan<nint> children)
    {
        ArgumentNullException.ThrowIfNull(effect);
        ArgumentNullException.ThrowIfNull(uniforms);
        ObjectDisposedException.ThrowIf(effect.Handle == 0, effect);
        ObjectDisposedException.ThrowIf(uniforms.Handle == 0, uniforms);

        try
        {
            // An empty span pins to a null pointer, which pairs with a child count of zero.
            fixed (nint* childPointer = &children.GetPinnableReference())
            {
                var handle = MakeRuntimeShaderNative(
                    effect.Handle,
                    uniforms.Handle,
                    childPointer,
                    (nuint)children.Length,
                    null);
                // Skia returns null when the effect cannot be built with these uniforms and
                // children.
                if (handle == 0)
                {
                    throw new InvalidOperationException(
                        "Skia could not bind the runtime shader and its children.");
                }

                return new SkiaNativeShader(handle);
            }
        }
        finally
        {
            GC.KeepAlive(uniforms);
            GC.KeepAlive(effect);
        }
    }

    internal static void Bind(SKPaint paint, in SkiaNativeShader shader)
    {
        ArgumentNullException.ThrowIfNull(paint);
        ObjectDisposedException.ThrowIf(paint.Handle == 0, paint);
        // Only a zero handle is checked here; the paint gains its own reference, so the caller
        // still disposes shader afterwards.
        if (shader.Handle == 0)
        {
            throw new ArgumentException(
                "A released shader cannot be bound.", nameof(shader));
        }

        try
        {
            SetShaderNative(paint.Handle, shader.Handle);
        }
        finally
        {
            GC.KeepAlive(paint);
        }
    }

    /// <summary>
    /// Binds a GPU-backed display image to the paint. The caller still owns
    /// the paint's other state, and the borrowed display image remains caller-owned.
    /// </summary>
    internal static void BindDisplaySource(SKPaint paint, SKImage image)
    {
        ArgumentNullException.ThrowIfNull(paint);
        ArgumentNullException.ThrowIfNull(image);
        ObjectDisposedException.ThrowIf(paint.Handle == 0, paint);
        ObjectDisposedException.ThrowIf(image.Handle == 0, image);
        // Raster images are rejected; only images held in a GPU texture may be bound here.
        if (!image.IsTextureBacked)
        {
            throw new ArgumentException(
                "Display paint requires a GPU-backed image.", nameof(image));
        }

        // The temporary shader is released when this method returns, and the paint keeps the
        // reference it took in Bind.
        using var shader = Image(
            image, raw: false, SKSamplingOptions.Default);
        Bind(paint, shader);
    }

    internal static void Unref(nint shader)
    {
        UnrefShaderNative(shader);
    }

    private static unsafe nint MakeImageShader(
        nint image,
        bool raw,
        SKSamplingOptions* sampling)
    {
        // Clamp tiling on both axes repeats the edge pixels for lookups outside the image; raw
        // selects the variant that skips colour conversion.
        var handle = raw
            ? MakeRawImageShaderNative(
                image,
                SKShaderTileMode.Clamp,
                SKShaderTileMode.Clamp,
                sampling,
                null)
            : MakeImageShaderNative(
                image,
                SKShaderTileMode.Clamp,
                SKShaderTileMode.Clamp,
                sampling,
                null);
        if (handle == 0)
            throw new InvalidOperationException("Skia could not create the image shader.");

        return handle;
    }
}
