/*
 * Holds a VAAPI frames pool reference and a GPU frame pool made for one Program encoder, bound to
 * an owner thread, a backend, a geometry and a color plan. RetainFrames gives encoder-side
 * wrappers after checking geometry and color. ClaimPool hands the GPU pool out once, only on the
 * owner thread, and only to a caller with the same backend and the same underlying frames context.
 * Dispose also runs only on the owner thread. It disposes an unclaimed pool and drops the frames
 * reference. If that fails, the instance is quarantined and the exception is rethrown.
 */
using FFmpeg.AutoGen;
using CallaVia.Studio.Engine.Compositor;
using CallaVia.Studio.Engine.Output;
using CallaVia.Studio.Shared;

namespace CallaVia.Studio.Engine.FFmpeg.Components;

/// <summary>
/// Holds a VAAPI frames pool and a GPU frame pool prepared for a Program encoder.
/// The frames can be retained for the encoder, and the GPU frame pool can be
/// claimed once by the matching Program input on its owner thread.
/// </summary>
internal sealed unsafe partial class VaapiEncoderPreparation : IProgramEncoderPreparation, IDisposable
{
    /// <summary>
    /// Compared against the current managed thread in CheckAccess.
    /// </summary>
    private readonly int _ownerThread;
    private readonly Lock _gate = new();
    private readonly ICompositorBackend _backend;
    private readonly int _width;
    private readonly int _height;
    private AVBufferRef* _frames;
    /// <summary>
    /// Null once claimed or disposed. From then on the claimer, not this instance, disposes it.
    /// </summary>
    private VaapiGpuFramePool? _pool;
    private bool _disposed;
    public OutputColorPlan ColorPlan { get; }

    internal PreparedHardwareEncoderFrames RetainFrames(int width, int height,
        OutputColorPlan colorPlan)
    {
        using var scope = _gate.EnterScope();
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Width, height and color plan must all equal the prepared values.
        if (width != _width || height != _height || colorPlan != ColorPlan)
            throw new InvalidOperationException(
                "Prepared VAAPI geometry/color plan differs from the encoder transaction.");
        return new PreparedHardwareEncoderFrames(_frames, width, height, colorPlan, this);
    }

    internal VaapiGpuFramePool ClaimPool(ICompositorBackend backend,
        AVBufferRef* frames, int width, int height, OutputColorPlan colorPlan)
    {
        // The thread check runs before taking the gate, so a wrong thread fails without locking.
        CheckAccess();
        using var scope = _gate.EnterScope();
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Frames are compared by their data pointer, so a different buffer reference to the same
        // frames context is accepted.
        if (!ReferenceEquals(backend, _backend) || frames is null ||
            frames->data != _frames->data ||
            width != _width || height != _height || colorPlan != ColorPlan)
            throw new InvalidOperationException(
                "VAAPI Program input cannot replace its prepared device, pool, geometry or color plan.");
        var pool = _pool ?? throw new InvalidOperationException(
            "The prepared VAAPI pool was already claimed.");
        // Clearing the field makes a second claim throw and keeps Dispose from disposing a pool it
        // no longer owns.
        _pool = null;
        return pool;
    }

    public void Dispose()
    {
        CheckAccess();
        using var scope = _gate.EnterScope();
        // _disposed is set only after both releases succeed, so a failed Dispose leaves the
        // instance undisposed.
        if (_disposed) return;
        try
        {
            _pool?.Dispose();
            _pool = null;
            if (_frames is not null)
            {
                var frames = _frames;
                // av_buffer_unref takes the address of a pointer, so a local copy is released and
                // the field is cleared separately.
                ffmpeg.av_buffer_unref(&frames);
                _frames = null;
            }
            _disposed = true;
        }
        catch (Exception ex)
        {
            // Keep this instance alive while its native resources remain unresolved.
            CompositorResourceQuarantine.Retain(this, ex);
            throw;
        }
    }

    private void CheckAccess()
    {
        if (Environment.CurrentManagedThreadId != _ownerThread)
            throw new InvalidOperationException("Prepared VAAPI render targets belong to their exact Program owner thread.");
    }

    private static void CheckCapability(int result, string operation)
    {
        // An out-of-memory result keeps its own exception type instead of being reported as a
        // missing capability.
        if (result == FfmpegErrorCodes.OutOfMemory)
            throw new OutOfMemoryException($"{operation} failed: {result}.");
        if (result < 0)
            throw new NotSupportedException($"{operation} is unavailable on the compositor device: {result}.");
    }

}
