/*
 * Converts BGRA frames to BGR24 and pushes them to one or two soft cameras. StartAsync fixes the
 * output size, applying an optional override and then rounding down to multiples of 4, and opens
 * the cameras. WriteFrameAsync converts each frame, picking the nearest source pixel when source
 * and output sizes differ, and pushes it only to cameras whose app is connected. A one-slot
 * semaphore serialises writes and lets cleanup wait for a write in progress before the cameras are
 * disposed. The counters feed both a once-per-second FPS event and GetStats.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using CallaVia.Studio.Recording.Interfaces;
using CallaVia.Studio.Recording.VirtualCamera;

namespace CallaVia.Studio.Recording.Components.VirtualCamera;

/// <summary>
/// Windows 虚拟摄像头输出实现
/// 通过命名共享内存输出视频帧到 DirectShow 源（vlvcam*.dll）
/// OBS 参考：Windows/virtualcam-module.cpp
/// </summary>
public class WindowsVirtualCameraOutput : IFrameOutput, IDisposable
{
    // 虚拟摄像头源（OBS 中的 virtual_cams[index]）
    private SoftCamera? _primaryCamera;  // vlvcam1.dll
    /// <summary>
    /// Stays null unless EnableMirroredCamera was set at start; every mirrored step checks for null
    /// first.
    /// </summary>
    private SoftCamera? _mirroredCamera;  // vlvcam2.dll（可选）

    // 配置
    private readonly VirtualCameraSettings _settings;
    private readonly object _lock = new();
    /// <summary>
    /// One slot, held for the whole of each write and taken by CleanupAsync, so cameras and buffers
    /// are not released while a frame is being converted or pushed.
    /// </summary>
    private readonly SemaphoreSlim _frameWriteSemaphore = new SemaphoreSlim(1, 1);
    private readonly Stopwatch _fpsStopwatch = new Stopwatch();

    // 状态
    private bool _isRunning;
    /// <summary>
    /// Output size after the override and rounding; it sets the buffer sizes and the camera
    /// resolution.
    /// </summary>
    private int _width;
    private int _height;
    // Size of the frames the caller supplies, as passed to StartAsync.
    private int _sourceWidth;
    /// <summary>
    /// Kept apart from the output size so the converters can step through source rows of
    /// _sourceWidth*4 bytes while writing output rows of _width*3 bytes.
    /// </summary>
    private int _sourceHeight;

    // BGR24 转换缓冲
    // OBS: output_frame() 将 BGRA → BGR24，摄像头期望：默认 BGR
    private byte[]? _bgrBuffer;
    /// <summary>
    /// A separate buffer, so the primary and mirrored images do not overwrite each other within one
    /// write.
    /// </summary>
    private byte[]? _bgrBufferMirrored;

    // 统计信息
    private int _frameSkipCounter;
    /// <summary>
    /// Cumulative totals that no stop or restart clears.
    /// </summary>
    private long _framesWritten;
    private long _bytesWritten;
    private DateTime _startTime;
    private int _fpsFrameCount;

    /// <summary>
    /// True only between a successful StartAsync and StopAsync or Dispose.
    /// </summary>
    public bool IsActive => _isRunning;

    /// <summary>
    /// 相机错误事件
    /// </summary>
    public event Action<string>? CameraError;

    /// <summary>
    /// 统计更新事件
    /// </summary>
    public event Action<long>? StatsUpdated;

    /// <summary>
    /// 输出名称
    /// </summary>
    public string Name { get; private set; } = "Windows Virtual Camera";

    /// <summary>
    /// 创建 Windows 虚拟摄像头输出
    /// </summary>
    public WindowsVirtualCameraOutput(VirtualCameraSettings settings)
    {
        // A null settings object is rejected, so later reads of _settings need no null checks.
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
    }

    /// <summary>
    /// 初始化虚拟摄像头
    /// 参数：width/height - 视频分辨率
    /// OBS 参考：virtualcam_create()
    /// </summary>
    public async Task StartAsync(int width, int height, int frameRate)
    {
        // Only one start is allowed per stop.
        if (_isRunning)
            throw new InvalidOperationException("Virtual camera is already running");

        _sourceWidth = width;
        _sourceHeight = height;
        // The override applies only when both values are positive; for example, 1280×0 is ignored
        // and the caller's size is kept.
        if (_settings.OverrideWidth > 0 && _settings.OverrideHeight > 0)
        {
            width = _settings.OverrideWidth;
            height = _settings.OverrideHeight;
        }

        // DirectShow RGB24 requires width to be a multiple of 4 bytes (Stride alignment)
        width = (width / 4) * 4;
        // Integer division rounds both dimensions down to a multiple of 4; for example, 1366×769
        // becomes 1364×768.
        height = (height / 4) * 4;

        _width = width;
        _height = height;

        if (_settings.TargetFrameRate > 0)
        {
            frameRate = _settings.TargetFrameRate;
        }

        Name = _settings.PrimaryCameraName;

        // On failure the error event fires, cleanup disposes whichever camera was already created
        // and clears the fields, and the original exception is rethrown.
        try
        {
            // 创建主摄像头（OBS: vlvcam1.dll）
            _primaryCamera = new SoftCamera(_width, _height, "vlvcam1.dll", 0f);

            // 如启用，创建镜像摄像头（OBS: vlvcam2.dll）
            if (_settings.EnableMirroredCamera)
            {
                _mirroredCamera = new SoftCamera(_width, _height, "vlvcam2.dll", 0f);
            }

            // Running state and timers are set only after every camera has been created, so a
            // failed start leaves the output inactive.
            _isRunning = true;
            _startTime = DateTime.UtcNow;
            _fpsStopwatch.Restart();
        }
        catch (Exception ex)
        {
            CameraError?.Invoke($"Failed to start virtual camera: {ex.Message}");
            await CleanupAsync();
            throw;
        }

        await Task.CompletedTask;
    }

    /// <summary>
    /// 写入帧数据
    /// OBS 参考：output_frame()
    /// </summary>
    public async Task WriteFrameAsync(byte[] bgraData)
    {
        // Frames sent before start or after stop are dropped without an error.
        if (!_isRunning || _primaryCamera == null)
            return;

        // Frame Skip 机制（OBS 参考：!WaitForSingleObject）
        var skipThreshold = _settings.FrameSkipThreshold;
        // Skipping applies only when it is enabled and the threshold is positive; otherwise the
        // else branch queues every frame.
        if (!_settings.DisableFrameSkipping && skipThreshold > 0)
        {
            // A CurrentCount of 0 means another write holds the slot. With a threshold of 3, the
            // first two busy frames return at once, and the third tries the non-blocking acquire
            // below. A free slot resets the counter.
            if (_frameWriteSemaphore.CurrentCount == 0)
            {
                _frameSkipCounter++;
                if ((_frameSkipCounter % skipThreshold) != 0)
                {
                    return;  // 跳过此帧
                }
            }
            else
            {
                _frameSkipCounter = 0;
            }

            // A zero timeout never waits; if the slot is still taken, this frame is dropped.
            bool acquired = await _frameWriteSemaphore.WaitAsync(0);
            if (!acquired)
            {
                return;
            }
        }
        else
        {
            // Without skipping, each caller waits its turn, so frames queue instead of being
            // dropped.
            await _frameWriteSemaphore.WaitAsync();
        }

        try
        {
            // 初始化 BGR24 缓冲区
            if (_bgrBuffer == null || _bgrBuffer.Length != (_width * _height * 3))
            {
                // The buffer is reallocated only when the output size changes; for example,
                // 1280×720 needs 2,764,800 bytes.
                _bgrBuffer = new byte[_width * _height * 3];
            }

            // BGRA → BGR24 转换
            if (_width * _height > 2073600) // > 1080p 使用后台线程
            {
                // Above 1920×1080 output pixels, conversion runs on the thread pool. The semaphore
                // is still held, so no other write touches the buffer meanwhile.
                await Task.Run(() => ConvertBGRAtoBGR24Optimized(bgraData, _bgrBuffer, _sourceWidth, _sourceHeight, _width, _height, mirror: false));
            }
            else
            {
                ConvertBGRAtoBGR24Optimized(bgraData, _bgrBuffer, _sourceWidth, _sourceHeight, _width, _height, mirror: false);
            }

            // 写入主摄像头
            if (_primaryCamera.AppIsConnected)
            {
                // Conversion happens even with no app connected; only the push is skipped.
                _primaryCamera.PushFrame(_bgrBuffer);
            }

            // 写入镜像摄像头（如启用）
            if (_mirroredCamera != null && _mirroredCamera.AppIsConnected)
            {
                // The mirrored buffer is created only once an app connects to the second camera.
                if (_bgrBufferMirrored == null || _bgrBufferMirrored.Length != (_width * _height * 3))
                {
                    _bgrBufferMirrored = new byte[_width * _height * 3];
                }

                // 镜像 BGR24 转换 - EnableMirroredCamera
                // OBS: virtual-mirrored-output - outputs a horizontally flipped version to a second camera
                if (_width * _height > 2073600)
                {
                    await Task.Run(() => ConvertBGRAtoBGR24Optimized(bgraData, _bgrBufferMirrored, _sourceWidth, _sourceHeight, _width, _height, mirror: true));
                }
                else
                {
                    ConvertBGRAtoBGR24Optimized(bgraData, _bgrBufferMirrored, _sourceWidth, _sourceHeight, _width, _height, mirror: true);
                }

                _mirroredCamera.PushFrame(_bgrBufferMirrored);
            }

            // 更新统计
            _framesWritten++;
            // Only the primary buffer's size is counted, even when a mirrored frame is also
            // pushed.
            _bytesWritten += _bgrBuffer.Length;

            // 计算 FPS
            _fpsFrameCount++;
            // Once a second or more has passed, the FPS is frames over elapsed seconds; for
            // example, 45 frames in 1500 ms reports 30. The fraction is truncated by the cast to
            // long.
            if (_fpsStopwatch.ElapsedMilliseconds >= 1000)
            {
                var fps = _fpsFrameCount / (_fpsStopwatch.ElapsedMilliseconds / 1000.0);
                StatsUpdated?.Invoke((long)fps);
                _fpsFrameCount = 0;
                _fpsStopwatch.Restart();
            }
        }
        catch (Exception ex)
        {
            // Write errors go to the event instead of the caller, and the finally block always
            // frees the slot.
            CameraError?.Invoke($"Error writing frame: {ex.Message}");
        }
        finally
        {
            _frameWriteSemaphore.Release();
        }
    }

    /// <summary>
    /// BGRA → BGR24 转换（使用指针操作）
    /// </summary>
    private static unsafe void ConvertBGRAtoBGR24Optimized(byte[] bgra, byte[] bgr, int sourceWidth, int sourceHeight, int width, int height, bool mirror)
    {
        // If the source array is shorter than sourceWidth*sourceHeight*4, nothing is written and
        // the output buffer keeps its previous contents.
        if (bgra == null || bgra.Length < sourceWidth * sourceHeight * 4)
            return;

        fixed (byte* pBgra = bgra)
        fixed (byte* pBgr = bgr)
        {
            // The straight copy is used only when there is no mirroring and the sizes match; every
            // other case uses the nearest-pixel path.
            if (!mirror && sourceWidth == width && sourceHeight == height)
            {
                // 正常：逐像素拷贝（最快）
                ConvertBGRAtoBGR24Fast(pBgra, pBgr, width * height);
            }
            else
            {
                // 镜像或尺寸不同：按源行长取最近像素
                ConvertBGRAtoBGR24MirroredFast(pBgra, pBgr, sourceWidth, sourceHeight, width, height, mirror);
            }
        }
    }

    /// <summary>
    /// 快速非镜像转换
    /// BGRA → BGR24：逐像素丢弃 Alpha 通道
    /// 使用指针优化
    /// </summary>
    private static unsafe void ConvertBGRAtoBGR24Fast(byte* bgra, byte* bgr, int pixelCount)
    {
        // Each pixel is read as one 32-bit value; on a little-endian machine its low byte is the
        // first (blue) byte of the BGRA quad.
        uint* pBgra = (uint*)bgra;
        byte* pBgr = bgr;

        for (int i = 0; i < pixelCount; i++)
        {
            uint pixel = *pBgra++;
            // BGRA 布局: [0]=B, [1]=G, [2]=R, [3]=A
            // BGR24 布局: [0]=B, [1]=G, [2]=R
            *pBgr++ = (byte)(pixel & 0xFF);        // Blue
            *pBgr++ = (byte)((pixel >> 8) & 0xFF); // Green
            *pBgr++ = (byte)((pixel >> 16) & 0xFF); // Red
            // 跳过 Alpha (>> 24)
        }
    }

    /// <summary>
    /// 快速镜像（水平翻转）或尺寸换算转换
    /// </summary>
    private static unsafe void ConvertBGRAtoBGR24MirroredFast(byte* bgra, byte* bgr, int sourceWidth, int sourceHeight, int width, int height, bool mirror)
    {
        // The source row is picked by nearest neighbour; for example, with sourceHeight 1080 and
        // height 720, y=719 reads row 719*1080/720 = 1078.
        for (int y = 0; y < height; y++)
        {
            // Source rows are sourceWidth*4 bytes; the nearest source row and pixel fill each
            // width*3-byte output row.
            uint* pRow = (uint*)(bgra + (long)(y * sourceHeight / height) * sourceWidth * 4);
            byte* pBgrRow = bgr + y * width * 3;

            for (int x = 0; x < width; x++)
            {
                // 镜像时从右往左读
                int srcX = (mirror ? width - 1 - x : x) * sourceWidth / width;
                // For example, with sourceWidth 1920 and width 1280, x=1279 reads 1279*1920/1280 =
                // 1918. With mirroring, x=0 maps to output column 1279 and so also reads 1918.
                uint pixel = pRow[srcX];

                int dstIdx = x * 3;
                pBgrRow[dstIdx] = (byte)(pixel & 0xFF);        // Blue
                pBgrRow[dstIdx + 1] = (byte)((pixel >> 8) & 0xFF);   // Green
                pBgrRow[dstIdx + 2] = (byte)((pixel >> 16) & 0xFF);  // Red
            }
        }
    }

    /// <summary>
    /// 高效 BGRA → BGR24 转换（OBS 参考：图像格式转换）
    /// OBS output_frame() 显式执行 BGRA 到 BGR24 转换
    /// CallaVia.Studio 传入的数据始终为 BGRA，转换为 BGR24
    /// 支持可选镜像（水平翻转）以用于第二摄像头
    /// </summary>
    private static void ConvertBGRAtoBGR24(byte[] bgra, byte[] bgr, int width, int height, bool mirror)
    {
        // This helper assumes the source and output share width and height, and both arrays must
        // hold width*height pixels.
        int pixelCount = width * height;
        int bgraIdx = 0;
        int bgrIdx = 0;

        if (!mirror)
        {
            // 正常顺序：逐像素拷贝
            for (int i = 0; i < pixelCount; i++)
            {
                // BGRA → BGR24（丢弃 Alpha）
                bgr[bgrIdx] = bgra[bgraIdx];       // Blue
                bgr[bgrIdx + 1] = bgra[bgraIdx + 1]; // Green
                bgr[bgrIdx + 2] = bgra[bgraIdx + 2]; // Red
                // Skip Alpha at bgraIdx + 3

                bgraIdx += 4;
                bgrIdx += 3;
            }
        }
        else
        {
            // 镜像：水平翻转（从右到左读取，存储到正常顺序）
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    // 从右往左读
                    int srcX = width - 1 - x;
                    // For example, with width 4 and y=1, x=0 reads source pixel 1*4+3 = 7, at byte
                    // 28, and writes bytes 12 to 14.
                    int srcBgraIdx = (y * width + srcX) * 4;
                    int dstBgrIdx = (y * width + x) * 3;

                    bgr[dstBgrIdx] = bgra[srcBgraIdx];
                    bgr[dstBgrIdx + 1] = bgra[srcBgraIdx + 1];
                    bgr[dstBgrIdx + 2] = bgra[srcBgraIdx + 2];
                }
            }
        }
    }

    /// <summary>
    /// 关闭虚拟摄像头
    /// OBS 参考：virtualcam_stop()
    /// </summary>
    public async Task StopAsync()
    {
        // Stopping an output that is not running does nothing.
        if (!_isRunning)
            return;

        var stopwatch = Stopwatch.StartNew();
        await CleanupAsync();
        stopwatch.Stop();
    }


    /// <summary>
    /// 释放资源（异步版本）
    /// </summary>
    private async Task CleanupAsync()
    {
        // This is cleared first, so WriteFrameAsync calls made from now on return at once instead
        // of queuing for the slot.
        _isRunning = false;

        // 等待当前写入完成
        var acquired = await _frameWriteSemaphore.WaitAsync(Timeout.Infinite);
        try
        {
            // 在后台线程释放资源，避免死锁
            await Task.Run(() =>
            {
                // The same lock is taken by Dispose, so the two release paths do not dispose the
                // cameras at the same moment.
                lock (_lock)
                {
                    try
                    {
                        var stopwatch = Stopwatch.StartNew();
                        _primaryCamera?.Dispose();
                        _mirroredCamera?.Dispose();
                        stopwatch.Stop();
                    }
                    catch (Exception)
                    {
                        // 安静忽略清理错误
                    }
                    finally
                    {
                        // References are cleared even if a Dispose call throws, so the next
                        // StartAsync creates fresh cameras and buffers.
                        _primaryCamera = null;
                        _mirroredCamera = null;
                        _bgrBuffer = null;
                        _bgrBufferMirrored = null;
                    }
                }
            });
        }
        finally
        {
            // With an infinite timeout the wait returns true, so the slot is handed back and a
            // later start can write again.
            if (acquired)
            {
                _frameWriteSemaphore.Release(); // 确保总是释放信号量
            }
        }
    }

    /// <summary>
    /// 获取输出统计
    /// 参考：输出诊断和监控
    /// </summary>
    public VirtualCameraStats GetStats()
    {
        // Uptime is zero once stopped, so AverageFps reads 0 while FramesWritten keeps its total.
        var uptime = _isRunning ? DateTime.UtcNow - _startTime : TimeSpan.Zero;
        // This is the average over the whole run; for example, 900 frames over 30 seconds gives
        // 30.
        var avgFps = _framesWritten > 0 && uptime.TotalSeconds > 0
            ? _framesWritten / uptime.TotalSeconds
            : 0;

        // IsConnected is false when no primary camera exists.
        return new VirtualCameraStats
        {
            FramesWritten = _framesWritten,
            BytesWritten = _bytesWritten,
            AverageFps = avgFps,
            Uptime = uptime,
            IsConnected = _primaryCamera?.AppIsConnected ?? false
        };
    }

    /// <summary>
    /// 释放所有资源（公开 IDisposable 接口）
    /// </summary>
    public void Dispose()
    {
        // This path mirrors CleanupAsync synchronously but does not wait on the semaphore.
        if (_isRunning)
        {
            // 同步释放资源，避免异步死锁
            lock (_lock)
            {
                _isRunning = false;
                try
                {
                    _primaryCamera?.Dispose();
                    _mirroredCamera?.Dispose();
                }
                catch (Exception)
                {
                    // Silently ignore cleanup errors
                }
                finally
                {
                    _primaryCamera = null;
                    _mirroredCamera = null;
                    _bgrBuffer = null;
                    _bgrBufferMirrored = null;
                }
            }
        }
        // These run whether or not the camera was running.
        _frameWriteSemaphore?.Dispose();
        _fpsStopwatch?.Stop();
    }
}

/// <summary>
/// 虚拟摄像头统计信息
/// </summary>
public class VirtualCameraStats
{
    /// <summary>
    /// A snapshot taken by GetStats; init-only setters fix its values once built.
    /// </summary>
    public long FramesWritten { get; init; }
    public long BytesWritten { get; init; }
    public double AverageFps { get; init; }
    public TimeSpan Uptime { get; init; }
    public bool IsConnected { get; init; }
}
