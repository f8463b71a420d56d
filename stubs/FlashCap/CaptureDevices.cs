// Stand-in for the FlashCap camera capture library (not served here): it finds no capture devices and opens none.
namespace FlashCap;

public sealed class CaptureDevices
{
    /// <summary>
    /// This is always empty here; FlashCap enumerates the capture devices present on the system.
    /// </summary>
    public IEnumerable<CaptureDeviceDescriptor> EnumerateDescriptors() => [];
}

public sealed class CaptureDeviceDescriptor(string name, VideoCharacteristics[] characteristics)
{
    public string Name { get; } = name;
    public VideoCharacteristics[] Characteristics { get; } = characteristics;

    public Task<CaptureDevice> OpenAsync(VideoCharacteristics characteristics, Func<PixelBufferScope, Task> pixelBufferArrived) =>
        Task.FromException<CaptureDevice>(new NotSupportedException(
            $"Capture device '{Name}' is not available: camera capture is not supported in this build"));
}

public abstract class CaptureDevice : IDisposable
{
    public abstract Task StartAsync(CancellationToken ct = default);
    public abstract Task StopAsync(CancellationToken ct = default);
    public abstract void Dispose();
}
