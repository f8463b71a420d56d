/*
 * Binds Skia runtime shaders at high precision through three native exports of libSkiaSharp, and
 * wraps a compiled runtime effect with its uniforms so native shaders can be built from it. Every
 * bind first checks availability: the library must report the required ABI version, which is
 * probed once per process, and must also accept the given context. The program class caches its
 * serialized uniform data, drops that cache whenever a uniform changes, and builds native shaders
 * from the cache or from data the caller keeps. Disposal releases the cached data first, then the
 * uniforms, then the effect.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using SkiaSharp;

namespace CallaVia.Studio.Engine.Compositor;

// Runtime shaders default to medium precision, which drops the FP32 weights used for P010
// normalization to FP16. This opt-in binds a shader at high precision through an export of the
// pinned libSkiaSharp; the context gate checks that the GPU backend supports it.
internal static partial class SkiaRuntimeShaderPrecision
{
    internal const uint RequiredAbiVersion = 1;
    /// <summary>
    /// The version is queried at most once and reused. A missing export yields 0, while any other
    /// load failure escapes, and Lazy rethrows it on every later access.
    /// </summary>
    private static readonly Lazy<uint> AvailableAbiVersion = new(GetAvailableAbiVersion);

    [LibraryImport("libSkiaSharp",
        EntryPoint = "gr_callavia_runtime_shader_precision_abi_version")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static partial uint GetAbiVersionNative();

    [LibraryImport("libSkiaSharp",
        EntryPoint = "gr_callavia_runtime_shader_precision_supported")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
    [return: MarshalAs(UnmanagedType.I1)]
    private static partial bool IsSupportedNative(nint context);

    [LibraryImport("libSkiaSharp",
        EntryPoint = "gr_callavia_paint_set_runtime_shader_high_precision")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
    [return: MarshalAs(UnmanagedType.I1)]
    private static partial bool BindNative(nint context, nint paint, nint shader);

	internal static uint GetAvailableAbiVersion()
	{
		// An unprepared native package is not worth one native import exception per frame,
		// and every targeted platform ships libSkiaSharp beside the app.
		try
		{
			return GetAbiVersionNative();
		}
		catch (EntryPointNotFoundException)
		{
			return 0;
		}
	}

    internal static bool IsAvailable(GRContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
		try
		{
			// Short-circuit order matters: a zero handle or a version mismatch (for example 0 from
			// a missing export, against 1) returns false without calling the per-context native
			// check.
			return context.Handle != 0 &&
				AvailableAbiVersion.Value == RequiredAbiVersion &&
				IsSupportedNative(context.Handle);
		}
		finally
		{
			// Keeps the context from being finalized while its raw handle is inside the native
			// call.
			GC.KeepAlive(context);
		}
	}

    internal static void EnsureAvailable(GRContext context)
    {
        if (!IsAvailable(context))
            throw new NotSupportedException(
                "P010 GPU normalization requires the pinned libSkiaSharp " +
                $"runtime-shader precision ABI v{RequiredAbiVersion} on " +
                "OpenGL or Vulkan.");
    }

    internal static void Bind(GRContext context, SKPaint paint, SKShader shader)
    {
        ArgumentNullException.ThrowIfNull(shader);
        // A zero handle is treated as a released shader.
        ObjectDisposedException.ThrowIf(shader.Handle == 0, shader);
        try
        {
            Bind(context, paint, shader.Handle);
        }
        finally
        {
            GC.KeepAlive(shader);
        }
    }

    internal static void Bind(GRContext context, SKPaint paint, in SkiaNativeShader shader)
    {
        if (shader.Handle == 0)
            throw new ArgumentException("A released shader cannot be bound.", nameof(shader));
        Bind(context, paint, shader.Handle);
    }

    private static void Bind(GRContext context, SKPaint paint, nint shader)
    {
        ArgumentNullException.ThrowIfNull(paint);
        // Availability is checked on every bind, so an unsupported context fails with
        // NotSupportedException before the paint handle is inspected.
        EnsureAvailable(context);
        ObjectDisposedException.ThrowIf(paint.Handle == 0, paint);
        try
        {
            // A false native result means the paint did not keep the shader, which becomes an
            // InvalidOperationException.
            if (!BindNative(context.Handle, paint.Handle, shader))
                throw new InvalidOperationException(
                    "Skia could not retain a high-precision runtime shader in the native paint.");
        }
        finally
        {
            // Both managed wrappers must stay reachable until the native call using their raw
            // handles returns.
            GC.KeepAlive(paint);
            GC.KeepAlive(context);
        }
    }
}

// Owns a compiled runtime effect together with its uniforms and the cached uniform data.
internal sealed class SkiaRuntimeShaderProgram : IDisposable
{
    private readonly SKRuntimeEffect _effect;
    private readonly SKRuntimeEffectUniforms _uniforms;
    private readonly string[] _children;
    private SKData? _uniformData;
    private bool _disposed;

    internal SkiaRuntimeShaderProgram(string source, string description)
    {
        ArgumentNullException.ThrowIfNull(source);
        _effect = SKRuntimeEffect.CreateShader(source, out string compileErrors) ??
            throw new InvalidOperationException(
                description + " shader compilation failed: " + compileErrors);
        try
        {
            _uniforms = new SKRuntimeEffectUniforms(_effect);
            _children = _effect.Children.ToArray();
        }
        catch
        {
            // If building the uniforms fails, _uniforms is still null; the effect is released so a
            // failed constructor leaks nothing.
            _uniforms?.Dispose();
            _effect.Dispose();
            throw;
        }
    }

    internal int ChildCount => _children.Length;

    internal int ChildIndex(string name)
    {
        // The returned position is the slot that child takes in the span passed to CreateShader.
        int index = Array.IndexOf(_children, name);
        if (index < 0)
            throw new ArgumentException($"The shader declares no child '{name}'.", nameof(name));
        return index;
    }

    // Changing a uniform invalidates the cached uniform data.
    internal void SetUniform(string name, float value)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        _uniforms[name] = value;
        // Dropping the cache forces the next cache-based CreateShader to serialize the new values.
        ReleaseUniformData();
    }

    internal void SetUniform(string name, float[] values)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        _uniforms[name] = values;
        ReleaseUniformData();
    }

    // Returns a snapshot of the current uniforms.
    internal SKData CaptureUniforms()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Each call serializes afresh; the caller owns the result, which is separate from the
        // cache.
        return _uniforms.ToData();
    }

    // The first overload builds on the cached uniform data; the second uses uniform data
    // the caller has retained.
    internal SkiaNativeShader CreateShader(ReadOnlySpan<nint> children)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Serialized once and reused: two CreateShader calls with no SetUniform between them share
        // one SKData.
        if (_uniformData is null) _uniformData = _uniforms.ToData();
        return CreateShader(_uniformData, children);
    }

    internal SkiaNativeShader CreateShader(SKData uniforms, ReadOnlySpan<nint> children)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // The span must supply exactly one handle per declared child; for example, an effect with
        // 2 children given 1 throws.
        if (children.Length != _children.Length)
            throw new ArgumentException(
                $"The shader declares {_children.Length} children, not {children.Length}.",
                nameof(children));
        return SkiaNativeShaders.Runtime(_effect, uniforms, children);
    }

    private void ReleaseUniformData()
    {
        // `SKData.Empty` is process-wide and non-owned; the rest are retained references.
        if (!ReferenceEquals(_uniformData, SKData.Empty)) _uniformData?.Dispose();
        _uniformData = null;
    }

    public void Dispose()
    {
        if (_disposed) return;
        // The flag is set before anything is released, so a repeated Dispose returns at once.
        _disposed = true;
        ReleaseUniformData();
        _uniforms.Dispose();
        _effect.Dispose();
    }
}
