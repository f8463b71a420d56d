using System;
using System.Linq;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

using FlashCap;
using SkiaSharp;

using Avalonia.Threading;

namespace CallaVia.Studio.Lib.Sources;

/// <summary>
/// FlashCap-based video source supporting all platform-native camera drivers.
/// Produces <see cref="SKBitmap"/> frames for rendering in SkiaSharp pipeline.
/// </summary>
public sealed partial class FlashCapVideoSource : IDisposable
{
    // ── State ─────────────────────────────────────────────────────────────────
    private readonly object _stateLock = new();
    private CaptureDevices? _devices;
    private CaptureDevice? _capture;
    private bool _isCapturing;

    private SKColorType _detectedColorType = SKColorType.Bgra8888;
    private bool _colorFormatDetected = false;

    public event Action<SKBitmap>? OnVideoFrame;
    public event Action<Exception>? OnError;

    // ── Properties ────────────────────────────────────────────────────────────
    public CaptureDeviceDescriptor? CurrentDevice { get; private set; }
    public VideoCharacteristics? CurrentCharacteristics { get; private set; }

    // ── Device enumeration
    public CaptureDeviceDescriptor[] GetAvailableDevices()
    {
        try
        {
            // The device enumerator is created on first use and reused for later calls.
            _devices ??= new CaptureDevices();
            return _devices.EnumerateDescriptors().ToArray();
        }
        catch (Exception ex)
        {
            RaiseError(ex);
            // On failure the error is reported through OnError and an empty list is returned
            // instead of throwing.
            return [];
        }
    }

    public VideoCharacteristics[] GetSupportedFormats(CaptureDeviceDescriptor dev)
    {
        try
        {
            // Formats with an unknown pixel format are dropped; the rest are ordered by pixel
            // count, then frame rate, so 1920x1080 at 30 fps comes before 1280x720 at 60 fps.
            return dev.Characteristics
                .Where(c => c.PixelFormat != PixelFormats.Unknown)  // Only syntactically known formats
                .OrderByDescending(c => c.Width * c.Height)         // Prefer higher resolution
                .ThenByDescending(c => (double)c.FramesPerSecond)   // Prefer higher FPS
                .ToArray();
        }
        catch (Exception ex)
        {
            RaiseError(ex);
            return [];
        }
    }

    /// <summary>
    /// Starts video capture from the specified device and format.
    /// Frames are delivered via OnVideoFrame as SKBitmap.
    /// </summary>
    public async Task<bool> StartCaptureAsync(CaptureDeviceDescriptor dev,
                                              VideoCharacteristics fmt)
    {
        try
        {
            // Any previous session is closed first, so only one capture device is ever held open
            // at a time.
            await StopCaptureAsync();   // ensure clean state

            CurrentDevice = dev;
            CurrentCharacteristics = fmt;

            _capture = await dev.OpenAsync(
                fmt,
                OnPixelBufferArrived);

            await _capture.StartAsync();

            // The flag is set only after StartAsync succeeds; until then the frame callback drops
            // every buffer.
            lock (_stateLock) _isCapturing = true;
            return true;
        }
        catch (Exception ex) { RaiseError(ex); return false; }
    }

    /// <summary>Safely stops the current capture session.</summary>
    public async Task StopCaptureAsync()
    {
        // Clearing the flag first makes frames that arrive while the device is stopping get
        // dropped.
        lock (_stateLock) _isCapturing = false;

        if (_capture is not null)
        {
            try
            {
                await _capture.StopAsync();
                _capture.Dispose();
            }
            catch (Exception ex)
            {
                RaiseError(ex);
            }
            finally
            {
                // The reference is cleared even when stopping fails, so a later start does not
                // reuse a broken device.
                _capture = null;
            }
        }
    }

    // ── Frame callback & SKBitmap conversion

    private Task OnPixelBufferArrived(PixelBufferScope scope)
    {
        // Frees the pin taken on the frame buffer once SkiaSharp no longer needs the installed
        // pixels.
        static void ReleasePixels(IntPtr addr, object? ctx)
            => ((GCHandle)ctx!).Free();

        try
        {
            // Checked on every buffer so frames arriving during or after a stop are discarded.
            lock (_stateLock) { if (!_isCapturing) return Task.CompletedTask; }

            var seg = scope.Buffer.ReferImage();
            var ch = CurrentCharacteristics;
            // Without the negotiated format, width, height and layout are unknown, so the frame is
            // dropped.
            if (ch is null) return Task.CompletedTask;

            // ── Decode path ───────────────────────────────────────────────────
            // Decode the buffer with SkiaSharp's cross-platform codecs.
            if (ch.PixelFormat is PixelFormats.UYVY or PixelFormats.YUYV)
            {
                using var ms = new MemoryStream(seg.Array!, seg.Offset, seg.Count, writable: false);
                var decoded = SKBitmap.Decode(ms);
                // A buffer that SkiaSharp cannot decode yields null and is dropped without raising
                // an error.
                if (decoded is not null)
                    Dispatch(decoded);
                return Task.CompletedTask;
            }

            // ── Raw pixel format paths ────────────────────────────────────────
            SKColorType colorType;
            int bytesPerPixel;
            switch (ch.PixelFormat)
            {
                case PixelFormats.ARGB32:
                    if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                    {
                        colorType = SKColorType.Bgra8888;
                    }
                    else
                    {
                        // Other platforms: swap red and blue channels
                        SwapRedBlueChannels(seg.Array!, seg.Offset, ch.Width, ch.Height);
                        return Task.CompletedTask;
                    }
                    bytesPerPixel = 4;
                    break;

                case PixelFormats.RGB32:
                    colorType = SKColorType.Bgra8888;
                    bytesPerPixel = 4;
                    break;

                case PixelFormats.RGB24:
                    // Must expand to 32 bits per pixel (cannot zero-copy install a 24-bit buffer)
                    ConvertBGR24ToBGRA32(seg.Array!, seg.Offset, ch.Width, ch.Height);
                    return Task.CompletedTask;

                // Any other pixel format produces no frame.
                default:
                    return Task.CompletedTask;
            }

            // ── Pixel install ─────────────────────────────────────────────────
            int w = ch.Width;
            int h = ch.Height;
            // Rows are assumed tightly packed: a 640-pixel-wide 32-bit frame gives a stride of
            // 2560 bytes.
            int stride = w * bytesPerPixel;

            var info = new SKImageInfo(w, h, colorType,
                ch.PixelFormat == PixelFormats.RGB32 ? SKAlphaType.Opaque : SKAlphaType.Premul);
            // A copy of the capture buffer is pinned so its address stays fixed for as long as the
            // bitmap uses it; ReleasePixels releases the pin.
            var pinned = GCHandle.Alloc(seg.ToArray(), GCHandleType.Pinned);
            var ptr = pinned.AddrOfPinnedObject();

            var skBmp = new SKBitmap();
            skBmp.InstallPixels(info, ptr, stride, ReleasePixels, pinned);
            Dispatch(skBmp);
        }
        catch (Exception ex)
        {
            RaiseError(ex);
        }
        return Task.CompletedTask;
    }

    // BGR24→BGRA32 (most common on USB webcams / integrated cameras)
    private unsafe void ConvertBGR24ToBGRA32(byte[] buffer, int offset,
                                              int width, int height)
    {
        static void ReleasePixels(IntPtr addr, object? ctx)
            => ((GCHandle)ctx!).Free();

        try
        {
            // Allocates a separate 32-bit buffer: a 640x480 frame needs 640*480*4 = 1,228,800
            // bytes.
            var bgra = new byte[width * height * 4];

            fixed (byte* src = &buffer[offset])
            fixed (byte* dst = bgra)
            {
                var s = src;
                var d = dst;
                int pixels = width * height;
                for (int i = 0; i < pixels; i++, s += 3, d += 4)
                {
                    // B G R → B G R A
                    d[0] = s[0];   // B
                    d[1] = s[1];   // G
                    d[2] = s[2];   // R
                    // Alpha is set to fully opaque, so treating the pixels as premultiplied leaves
                    // their colour unchanged.
                    d[3] = 255;   // A
                }
            }

            var info = new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul);
            // The new buffer is pinned and handed to the bitmap; ReleasePixels frees the pin when
            // the bitmap releases its pixels.
            var pinned = GCHandle.Alloc(bgra, GCHandleType.Pinned);
            var ptr = pinned.AddrOfPinnedObject();
            var skBmp = new SKBitmap();
            skBmp.InstallPixels(info, ptr, width * 4, ReleasePixels, pinned);
            Dispatch(skBmp);
        }
        catch (Exception) { /* Conversion failure - ignore single frame */ }
    }

// ── Misc helpers ──────────────────────────────────────────────────────────

    /// <summary>Dispatch frame callback on UI thread.</summary>
    private void Dispatch(SKBitmap bmp)
    {
        // Frames are posted at render priority, so OnVideoFrame subscribers always run on the UI
        // thread rather than the capture thread.
        Avalonia.Threading.Dispatcher.UIThread.Post(
            () => OnVideoFrame?.Invoke(bmp),
            DispatcherPriority.Render);
    }

    private void RaiseError(Exception ex) => OnError?.Invoke(ex);

    // ── IDisposable ───────────────────────────────────────────────

    public void Dispose()
    {
        // Errors while stopping are ignored so that disposal always completes.
        try { Task.Run(() => StopCaptureAsync()).Wait(); } catch { /* ignore */ }
        _devices = null;
    }
}
