using System.Runtime.InteropServices;
using CallaVia.Studio.Camera.Abstractions;
using global::FFmpeg.AutoGen;

namespace CallaVia.Studio.Camera.FFmpeg;

/// <summary>
/// Points FFmpeg's D3D11VA decoder at the renderer's own ID3D11Device, so decoded textures can be
/// drawn without a copy. Windows only; the codec context keeps its own device reference.
/// </summary>
internal sealed unsafe class FfmpegD3D11CameraDecoderDevice : IDisposable
{
    private AVBufferRef* _deviceContext;
    private nint _device;

    public bool TryAttach(AVCodecContext* codec, in CameraD3D11DeviceBinding binding, CameraGpuPathTelemetry telemetry)
    {
        if (!OperatingSystem.IsWindows() || !binding.IsAvailable || _deviceContext != null)
            return false;

        var reference = ffmpeg.av_hwdevice_ctx_alloc(AVHWDeviceType.AV_HWDEVICE_TYPE_D3D11VA);
        if (reference == null) return false;
        var hardware = (AVD3D11VADeviceContext*)((AVHWDeviceContext*)reference->data)->hwctx;
        // FFmpeg releases the device when the context is freed, so it takes a reference of its own.
        AddRef(binding.DevicePointer);
        hardware->device = (ID3D11Device*)binding.DevicePointer;
        if (ffmpeg.av_hwdevice_ctx_init(reference) < 0)
        {
            ffmpeg.av_buffer_unref(&reference);
            return false;
        }

        codec->hw_device_ctx = ffmpeg.av_buffer_ref(reference);
        if (codec->hw_device_ctx == null)
        {
            ffmpeg.av_buffer_unref(&reference);
            return false;
        }
        _deviceContext = reference;
        _device = binding.DevicePointer;
        return true;
    }

    /// <summary>True when the texture was created by the attached device (ID3D11DeviceChild::GetDevice).</summary>
    public bool IsSameDeviceTexture(nint texture)
    {
        if (texture == 0 || _device == 0) return false;
        nint owner = 0;
        var getDevice = (delegate* unmanaged[Stdcall]<nint, nint*, void>)(*(nint**)texture)[3];
        getDevice(texture, &owner);
        if (owner == 0) return false;
        Release(owner);
        return owner == _device;
    }

    public void Dispose()
    {
        var reference = _deviceContext;
        _deviceContext = null;
        _device = 0;
        if (reference != null) ffmpeg.av_buffer_unref(&reference);
    }

    private static void AddRef(nint unknown) =>
        ((delegate* unmanaged[Stdcall]<nint, uint>)(*(nint**)unknown)[1])(unknown);

    private static void Release(nint unknown) =>
        ((delegate* unmanaged[Stdcall]<nint, uint>)(*(nint**)unknown)[2])(unknown);
}
