namespace CallaVia.Studio.Camera.Abstractions;

/// <summary>One received frame's measured CPU work, so ingest stops being one number.</summary>
public record struct CameraFrameIngest(string InputFormat, CameraFrameProcessing Processing)
{
    /// <summary>
    /// Maps the host-frame work an FFmpeg graph performed to the frame
    /// processing it implies: a copy (a raw frame copied into the ring too) is a
    /// CPU copy, a planar repack or packed 4:2:2 to NV12 conversion is a CPU
    /// conversion, and a software decode, with its copy out, is CPU decode. Any
    /// other work throws, because its processing depends on the codec and must be
    /// passed explicitly.
    /// </summary>
    public static CameraFrameProcessing ProcessingOf(CameraCpuFrameWork work) => work switch
    {
        CameraCpuFrameWork.Copy or CameraCpuFrameWork.RawPublicationCopy => CameraFrameProcessing.CpuCopy,
        CameraCpuFrameWork.PlanarRepack or CameraCpuFrameWork.Packed422ToNv12 => CameraFrameProcessing.CpuConversion,
        CameraCpuFrameWork.SoftwareDecode or CameraCpuFrameWork.SoftwareDecodeCopy => CameraFrameProcessing.CpuDecode,
        _ => throw new ArgumentOutOfRangeException(
            nameof(work),
            work,
            "FFmpeg graph work depends on the codec: pass the frame processing explicitly.")
    };
}
