using System.Runtime.Versioning;
using CallaVia.Studio.Camera.Abstractions;
using CallaVia.Studio.Camera.Backgrounds;
using CallaVia.Studio.Engine.Windows.Components;
using CallaVia.Studio.Core.Media;
using Vortice.Direct3D11;

namespace CallaVia.Studio.Engine.Windows.Interfaces;

/// <summary>
/// Manages camera filter processing on the compositor's D3D11 device.
/// </summary>
public interface ICameraFilterCompositor : IDisposable
{
    /// <summary>
    /// The frame is identified by both the source version and the compositor stamp; false means it
    /// was not taken.
    /// </summary>
    bool UploadDeviceFrame(
        string deviceKey,
        long sourceFrameVersion,
        long compositorFrameStamp,
        nint framePtr,
        int srcWidth,
        int srcHeight,
        int srcStride,
        VideoSurfaceDescriptor surface);

    void SetDeviceTelemetry(string deviceKey, CameraGpuPathTelemetry telemetry);

    /// <summary>
    /// Binds a GPU frame for reading rather than copying bytes; consumerBinding describes the
    /// consuming device.
    /// </summary>
    bool BindD3D11DeviceFrame(
        string deviceKey,
        long sourceFrameVersion,
        long compositorFrameStamp,
        in CameraD3D11FrameReadAccess frame,
        in CameraD3D11DeviceBinding consumerBinding);

    /// <summary>
    /// dx, dy, dw and dh give the destination rectangle; the bound frame for deviceKey is drawn
    /// without an upload step.
    /// </summary>
    bool DrawD3D11DeviceFrameDirect(
        string deviceKey,
        in CameraFilterConstants filters,
        float dx, float dy, float dw, float dh,
        float opacity,
        float rotationDeg,
        float renderTargetAspect);

    /// <summary>
    /// Drops the bound frame for the device so later draws stop using it.
    /// </summary>
    void RevokeD3D11DeviceFrame(string deviceKey);

    /// <summary>
    /// The mask is single-channel R8 data; maskVersion lets a newer mask replace an older one.
    /// </summary>
    void UploadDeviceAiMask(string deviceKey, long maskVersion, byte[] r8Data, int width, int height);

    GpuD3D11AiMaskProcessResult ProcessDeviceGpuAiMask(
        string deviceKey,
        long sourceFrameVersion,
        long compositorFrameStamp,
        int width,
        int height,
        bool isFullRange,
        bool isBt709,
        VideoRotation rotation,
        IGpuD3D11AiMaskProcessor processor);

    /// <summary>
    /// Run the AI denoise GPU pipeline on a camera frame.
    /// </summary>
    GpuD3D11CameraDenoiseResult ProcessDeviceGpuDenoise(
        string deviceKey,
        long sourceFrameVersion,
        long compositorFrameStamp,
        int width,
        int height,
        bool isFullRange,
        bool isBt709,
        VideoRotation rotation,
        IGpuD3D11CameraDenoiseProcessor processor);

    /// <summary>
    /// Returns true when the GPU denoise result is available for this device frame.
    /// </summary>
    bool HasDeviceGpuDenoise(string deviceKey, long sourceFrameVersion);

    /// <summary>
    /// LUT and mask textures are keyed by scene item id and are released through EvictElement.
    /// </summary>
    bool UploadLutTexture(int itemId, nint bgraPtr, int width, int height);

    bool UploadMaskTexture(int itemId, nint rgbaPtr, int width, int height);

    bool UploadCameraBackground(CameraBackgroundSnapshot snapshot);

    /// <summary>
    /// May return null, so callers must cope with having no view to draw.
    /// </summary>
    ID3D11ShaderResourceView? RenderElementCanon(
        string deviceKey,
        int itemId,
        in CameraFilterConstants filters,
        int srcWidth, int srcHeight);

    void EvictElement(int itemId);

    /// <summary>
    /// Run straight→premult convert + Canon filter + GPU→CPU copy atomically within the
    /// compositor lock. Writes RGBA bytes to <paramref name="rgbaOut"/>. Returns true on success.
    /// </summary>
    bool RunCanonReadback(
        string deviceKey,
        int itemId,
        long frameStamp,
        in CameraFilterConstants filters,
        nint nv12Ptr,
        int srcWidth, int srcHeight, byte[] rgbaOut);
}
