/*
 * Creates native camera sources for a device and format; defaults report the Vfwcap backend and
 * claim no device ownership.
 */
using CallaVia.Studio.Camera.FFmpeg;

namespace CallaVia.Studio.Camera.Abstractions
{
    public interface ICameraSourceFactory
    {
        INativeCameraSource? TryCreate(Device device, Format format);
        int Priority { get; }
        CameraCaptureSettings SupportedSettings { get; }
        public CameraCaptureBackend Backend => CameraCaptureBackend.Vfwcap;
        public bool OwnsDevice(Device device) => false;
    }
}
