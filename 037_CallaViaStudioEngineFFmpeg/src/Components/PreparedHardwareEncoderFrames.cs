/*
 * Holds one prepared hardware frames pool for an encoder, together with its color plan and
 * hardware pixel format. Create takes the pool from a VAAPI preparation through its
 * geometry-checked RetainFrames, or wraps a CUDA preparation's FramesContext directly; no
 * preparation gives null. Retain builds a further instance from this one while holding the gate.
 * It first checks that the instance is not disposed and that the FFmpeg function resolver has not
 * changed. ValidateContext sends VAAPI pools to VAAPI validation and every other format to CUDA
 * validation.
 */
using System.Collections.Concurrent;
using FFmpeg.AutoGen;
using CallaVia.Studio.Core.Media;
using CallaVia.Studio.Engine.Compositor;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Engine.Output;

namespace CallaVia.Studio.Engine.FFmpeg.Components;

/// <summary>
/// Retains one prepared hardware frames pool for an encoder, either from a VAAPI
/// preparation or from a CUDA preparation's frames context.
/// </summary>
internal sealed unsafe partial class PreparedHardwareEncoderFrames : IDisposable
{
    private readonly Lock _gate = new();
    /// <summary>
    /// Compared by reference with the current global resolver in ValidateRuntime.
    /// </summary>
    private readonly FunctionResolverBase _resolver;
    private readonly delegate* unmanaged[Cdecl]<AVBufferRef*, AVBufferRef*> _bufferRef;
    private readonly delegate* unmanaged[Cdecl]<AVBufferRef**, void> _bufferUnref;
    private readonly int _width;
    private readonly int _height;
    /// <summary>
    /// Null marks this instance as disposed, and Retain checks for that.
    /// </summary>
    private AVBufferRef* _frames;
    private readonly VaapiEncoderPreparation? _vaapiPreparation;
    internal OutputColorPlan ColorPlan { get; }
    internal AVPixelFormat HardwareFormat { get; }

    internal VaapiEncoderPreparation? VaapiPreparation => _vaapiPreparation;

    internal static PreparedHardwareEncoderFrames? Create(
        IProgramEncoderPreparation? preparation, int width, int height, OutputColorPlan colorPlan)
    {
        ArgumentNullException.ThrowIfNull(colorPlan);
        // The color plan must match before dispatch, so a mismatch throws even for a supported
        // transport.
        if (preparation is not null && preparation.ColorPlan != colorPlan)
            throw new InvalidOperationException("The prepared hardware color plan does not match the requested encoder identity.");
        // The VAAPI case is tested before the CUDA interface, so a VAAPI preparation always takes
        // the RetainFrames path.
        return preparation switch
        {
            VaapiEncoderPreparation vaapi => vaapi.RetainFrames(width, height, colorPlan),
            ICudaEncoderPreparation cuda => new PreparedHardwareEncoderFrames(
                (AVBufferRef*)cuda.FramesContext, width, height, colorPlan, null),
            null => null,
            _ => throw new NotSupportedException("Unknown prepared hardware encoder transport.")
        };
    }

    internal PreparedHardwareEncoderFrames Retain()
    {
        using var scope = _gate.EnterScope();
        // Checked under the gate so disposal cannot clear the pool between the check and the new
        // instance.
        ObjectDisposedException.ThrowIf(_frames is null, this);
        ValidateRuntime();
        return new PreparedHardwareEncoderFrames(this);
    }

    internal void ValidateColorPlan(OutputColorPlan colorPlan)
    {
        ArgumentNullException.ThrowIfNull(colorPlan);
        // The color plan is compared for equality against the plan captured at creation.
        if (ColorPlan != colorPlan)
            throw new InvalidOperationException("The prepared hardware color plan does not match the encoder, including SDR white, HDR peak and authored metadata.");
    }

    private AVHWFramesContext* ValidateContext(AVBufferRef* frames, int width, int height) =>
        HardwareFormat == AVPixelFormat.AV_PIX_FMT_VAAPI
            ? HardwareFrameUpload.ValidateVaapiContext(frames, width, height, ColorPlan.EncoderSurface)
            : HardwareFrameUpload.ValidateCudaContext(frames, width, height, ColorPlan.EncoderSurface);

    private void ValidateRuntime()
    {
        // Reference identity, not equality: a newly installed resolver fails even if it behaves
        // the same.
        if (!ReferenceEquals(_resolver, DynamicallyLoadedBindings.FunctionResolver))
            throw new InvalidOperationException("The FFmpeg runtime resolver changed after hardware frames preparation.");
    }

    private static void CheckError(int result, string operation)
    {
        // Negative FFmpeg results become InvalidOperationException carrying the operation name and
        // the code.
        if (result < 0) throw new InvalidOperationException($"{operation} failed with FFmpeg error {result}.");
    }
}
