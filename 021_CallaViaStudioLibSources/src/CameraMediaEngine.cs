/*
 * Wraps a FlashCapVideoSource, passing device, format and start calls through to it and relaying
 * its frame and error callbacks as its own events. Each incoming frame atomically replaces the
 * held current frame and disposes the previous one. StopAsync and Dispose stop capture first, then
 * dispose and clear the held frame.
 */
using FlashCap;
using SkiaSharp;
using System;
using System.Threading.Tasks;

namespace CallaVia.Studio.Lib.Sources;

public class CameraMediaEngine : IDisposable
{
    private readonly FlashCapVideoSource _cameraSource;
    private SKBitmap _currentFrame;

    public event Action<SKBitmap> OnVideoFrame;
    public event Action<Exception> OnError;

    private readonly object _lockObject = new object();

    public CameraMediaEngine()
    {
        _cameraSource = new FlashCapVideoSource();
        _cameraSource.OnVideoFrame += OnCameraFrame;
        _cameraSource.OnError += OnCameraError;
    }

    public CaptureDeviceDescriptor[] GetAvailableCameras()
    {
        return _cameraSource.GetAvailableDevices();
    }

    public VideoCharacteristics[] GetSupportedFormats(CaptureDeviceDescriptor camera)
    {
        return _cameraSource.GetSupportedFormats(camera);
    }

    public async Task<bool> StartCameraAsync(CaptureDeviceDescriptor camera, VideoCharacteristics format)
    {
        return await _cameraSource.StartCaptureAsync(camera, format);
    }

    public async Task StopAsync()
    {
        await _cameraSource.StopCaptureAsync();

        lock (_lockObject)
        {
            _currentFrame?.Dispose();
            _currentFrame = null;
        }
    }

    /// <summary>
    /// CompareExchange with null as both value and comparand never changes the field; it only reads
    /// it atomically.
    /// </summary>
    public SKBitmap GetCurrentFrame()
    {
        // 原子读取当前帧
        return System.Threading.Interlocked.CompareExchange(ref _currentFrame, null, null);
    }

    private void OnCameraFrame(SKBitmap frame)
    {
        // The engine keeps ownership of each frame: the bitmap is disposed when the next frame
        // arrives or on stop.
        var old = System.Threading.Interlocked.Exchange(ref _currentFrame, frame);
        old?.Dispose();
        OnVideoFrame?.Invoke(frame);
    }

    private void OnCameraError(Exception error)
    {
        OnError?.Invoke(error);
    }

    public void Dispose()
    {
        Task.Run(() => StopAsync()).Wait();
        _cameraSource?.Dispose();

        lock (_lockObject)
        {
            _currentFrame?.Dispose();
            _currentFrame = null;
        }
    }
}
