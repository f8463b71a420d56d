/*
 * Holds one reference to a prepared hardware frames pool and hands further references to encoders.
 * av_buffer_ref and av_buffer_unref are resolved from the avutil library of the FFmpeg runtime
 * loaded at construction, so every reference this object takes or drops goes through that same
 * library. InitializeEncoder and Dispose run under _gate. Once Dispose has released the reference,
 * InitializeEncoder throws ObjectDisposedException.
 */
using System.Runtime.InteropServices;
using FFmpeg.AutoGen;
using CallaVia.Studio.Engine.Output;

namespace CallaVia.Studio.Engine.FFmpeg.Components;

internal sealed unsafe partial class PreparedHardwareEncoderFrames
{
    /// <summary>
    /// Takes its own reference to the pool through the runtime that is bound now; the caller keeps
    /// its reference.
    /// </summary>
    internal PreparedHardwareEncoderFrames(AVBufferRef* frames, int width, int height,
        OutputColorPlan colorPlan, VaapiEncoderPreparation? vaapiPreparation)
    {
        if (frames is null || frames->data is null)
            throw new InvalidOperationException("The prepared hardware frames context is missing.");
        // Construction fails when no runtime has been loaded or when the resolver is not a
        // FunctionResolverBase.
        _resolver = DynamicallyLoadedBindings.FunctionResolver as FunctionResolverBase
            ?? throw new NotSupportedException("The FFmpeg runtime is not loaded.");
        var avutil = _resolver.GetOrLoadLibrary("avutil", true);
        _bufferRef = (delegate* unmanaged[Cdecl]<AVBufferRef*, AVBufferRef*>)NativeLibrary.GetExport(avutil, "av_buffer_ref");
        _bufferUnref = (delegate* unmanaged[Cdecl]<AVBufferRef**, void>)NativeLibrary.GetExport(avutil, "av_buffer_unref");
        ColorPlan = colorPlan;
        HardwareFormat = ((AVHWFramesContext*)frames->data)->format;
        ValidateContext(frames, width, height);
        _width = width;
        _height = height;
        _vaapiPreparation = vaapiPreparation;
        // The reference is taken only after every check, so a throw above leaves nothing to
        // release.
        _frames = _bufferRef(frames);
        if (_frames is null) throw new OutOfMemoryException("Could not retain the prepared hardware frames.");
    }

    /// <summary>
    /// A copy goes through the main constructor and so takes a new reference of its own; copying a
    /// disposed instance throws because its pool pointer is null.
    /// </summary>
    private PreparedHardwareEncoderFrames(PreparedHardwareEncoderFrames source)
        : this(source._frames, source._width, source._height, source.ColorPlan, source._vaapiPreparation)
    {
    }

    /// <summary>
    /// Attaches the prepared pool to an encoder that holds no hardware context yet. The caller owns
    /// the returned device and frames references; the encoder holds its own frames reference.
    /// </summary>
    internal void InitializeEncoder(AVCodecContext* codecContext, int width, int height,
        out AVBufferRef* deviceContext, out AVBufferRef* framesContext, OutputColorPlan? colorPlan = null)
    {
        deviceContext = null;
        framesContext = null;
        if (codecContext is null) throw new ArgumentNullException(nameof(codecContext));
        using var scope = _gate.EnterScope();
        ObjectDisposedException.ThrowIf(_frames is null, this);
        ValidateRuntime();
        if (colorPlan is not null) ValidateColorPlan(colorPlan);
        if (width != _width || height != _height || codecContext->width != width || codecContext->height != height)
            throw new InvalidOperationException("The prepared hardware frames do not match the encoder geometry.");
        if (codecContext->hw_frames_ctx is not null || codecContext->hw_device_ctx is not null)
            throw new InvalidOperationException("The encoder already owns a hardware context.");
        if (codecContext->pix_fmt != HardwareFormat)
            throw new InvalidOperationException($"The encoder expects {codecContext->pix_fmt}, the prepared pool holds {HardwareFormat}.");
        var context = ValidateContext(_frames, width, height);
        AVBufferRef* device = null, frames = null, encoderFrames = null;
        try
        {
            // Three references are taken: the device and one pool reference for the caller, and
            // one pool reference that the codec context will own.
            device = _bufferRef(context->device_ref);
            frames = _bufferRef(_frames);
            encoderFrames = _bufferRef(_frames);
            if (device is null || frames is null || encoderFrames is null)
                throw new OutOfMemoryException("Could not reference the prepared hardware frames.");
            codecContext->hw_frames_ctx = encoderFrames;
            // Each local is nulled once it has been handed over, so the finally block releases
            // only references that were not transferred; av_buffer_unref does nothing on a null
            // pointer.
            encoderFrames = null;
            deviceContext = device;
            framesContext = frames;
            device = frames = null;
        }
        finally
        {
            _bufferUnref(&encoderFrames);
            _bufferUnref(&frames);
            _bufferUnref(&device);
        }
    }

    public void Dispose()
    {
        using var scope = _gate.EnterScope();
        // Dispose can be called more than once, and later calls find no pool and return.
        if (_frames is null) return;
        ValidateRuntime();
        var frames = _frames;
        _bufferUnref(&frames);
        _frames = null;
    }
}
