/*
 * Copies a decoder's GPU camera frame into a reusable staging texture on the same device and maps
 * it for CPU reading. TryRead checks the frame against the device binding and rebinds when the
 * device pointer, context pointer or epoch changes. It copies one array slice, flushes, and waits
 * for the copy. With ID3D11Device5 it waits on a fence event, and without it it polls Map. A
 * retirement object reserves the source frame during the copy. The mapping, and the readback
 * pointer into it, stay valid only until the next TryRead, a rebind or Dispose.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using Vortice.Direct3D11;
using Vortice.DXGI;
using MapFlags = Vortice.Direct3D11.MapFlags;
using ResultCode = Vortice.DXGI.ResultCode;
using CallaVia.Studio.Camera.Abstractions;
using CallaVia.Studio.Core.Media;
using CallaVia.Studio.Engine.Diagnostics;
using Format = Vortice.DXGI.Format;

namespace CallaVia.Studio.Engine.Windows.Components;

/// <summary>
/// Копирует GPU-кадр камеры (NV12, BGRA или BGRX) из текстуры декодера в
/// стейджинговую текстуру того же устройства и отдаёт его CPU через
/// отображение. Отображение держится до следующего чтения или освобождения.
/// </summary>
public sealed class D3D11CameraFrameReader : ICameraD3D11FrameReader
{
    /// <summary>
    /// The device and context hold references added by OwnDevice/OwnContext, and ReleaseDevice
    /// releases them.
    /// </summary>
    private ID3D11Device? _device;
    private ID3D11DeviceContext? _context;
    private CameraGpuReadRetirement? _gpuReadRetirement;
    /// <summary>
    /// The fence and its context are both set only when CreateFence succeeds. _fenceValue grows by
    /// one per copy, so each copy signals a value above every earlier one.
    /// </summary>
    private ID3D11DeviceContext4? _fenceContext;
    private ID3D11Fence? _fence;
    private ulong _fenceValue;
    /// <summary>
    /// These raw pointers and the epoch are compared with each binding to decide whether the device
    /// must be rebound.
    /// </summary>
    private nint _devicePointer;
    private nint _contextPointer;
    private long _deviceEpoch;
    /// <summary>
    /// Each released retirement object's task is folded in with Task.WhenAll, so this task
    /// completes only when every past retirement has.
    /// </summary>
    private volatile Task _gpuReadRetirementCompletion = Task.CompletedTask;

    /// <summary>
    /// The staging texture is reused while format, width and height all match the requested frame.
    /// </summary>
    private ID3D11Texture2D? _staging;
    private Format _stagingFormat;
    private int _stagingWidth;
    private int _stagingHeight;
    /// <summary>
    /// This flag is set only after a successful Map passes the pointer and pitch checks, so
    /// ReleaseMapping unmaps exactly once.
    /// </summary>
    private bool _stagingMapped;
    private bool _disposed;
    /// <summary>
    /// This auto-reset event is reused by every fence wait.
    /// </summary>
    private readonly AutoResetEvent _copyCompleted = new(false);

    // Копия обычно завершается за миллисекунды;
    // зависший драйвер не должен вешать поток приложения навсегда.
    private static readonly TimeSpan CopyTimeout = TimeSpan.FromSeconds(1);

    internal Task GpuReadRetirementCompletion => _gpuReadRetirementCompletion;
    public bool WaitsOnFence => _fence is not null;
    internal bool HoldsMappedFrame => _stagingMapped;

    bool ICameraD3D11FrameReader.TryRead(
        in CameraD3D11FrameReadAccess frame,
        in CameraD3D11DeviceBinding binding,
        out CameraCpuReadback readback,
        out string? failure)
        => TryRead(in frame, in binding, out readback, out failure);

    public bool TryRead(
        in CameraD3D11FrameReadAccess frame,
        in CameraD3D11DeviceBinding binding,
        out CameraCpuReadback readback,
        out string? failure)
    {
        // A default readback is what every failure path returns.
        readback = default;
        ObjectDisposedException.ThrowIf(_disposed, this);

        // Предыдущее отображение снимается до нового чтения;
        // кадр другого устройства или другой эпохи устройства не копируется.
        ReleaseMapping();
        if (!frame.IsValid || !binding.IsAvailable)
        {
            failure = "кадр или GPU-устройство недоступны.";
            return false;
        }

        if (frame.DeviceEpoch != binding.DeviceEpoch ||
            frame.DecoderAdapterLuid != binding.AdapterLuid)
        {
            failure = "кадр другого GPU-устройства или устройство было перезапущено.";
            return false;
        }

        // Rebinding happens only after validation, so a rejected frame never replaces the current
        // device.
        EnsureDevice(in binding);

        using var texture = D3D11BorrowedResource.OwnTexture2D(frame.TexturePointer);
        var source = texture.Description;
        if (source.Format is not (Format.NV12 or Format.B8G8R8A8_UNorm or Format.B8G8R8X8_UNorm))
        {
            failure = $"формат GPU-кадра камеры не поддерживается: {source.Format}.";
            return false;
        }

        // NV12 needs even dimensions for its half-resolution chroma plane. OR-ing width and height
        // exposes any odd bit: 1921x1080 gives 1921|1080, which is odd, so the frame is rejected.
        var fourByteFormat = source.Format is not Format.NV12;
        if (frame.ArraySlice >= source.ArraySize ||
            frame.Width > source.Width ||
            frame.Height > source.Height ||
            (!fourByteFormat && ((frame.Width | frame.Height) & 1) != 0))
        {
            failure = $"кадр {frame.Width}x{frame.Height} (срез {frame.ArraySlice}) не помещается в свою текстуру.";
            return false;
        }

        // ReleaseMapping above has already unmapped the old staging, so EnsureStaging may safely
        // dispose and recreate it.
        var staging = EnsureStaging(source.Format, frame.Width, frame.Height);
        var context = _context!;
        var retirement = _gpuReadRetirement!;
        if (!retirement.TryBegin(in frame, out var reservation))
        {
            failure = $"не удалось удержать точный GPU-кадр камеры до завершения копии: {retirement.Snapshot}.";
            return false;
        }

        // These flags choose the finally branch. If no copy was issued, or Map proved it finished,
        // the reservation is released directly. If the copy was issued but not confirmed, it is
        // submitted for GPU-side retirement. copyIssued is set before CopySubresourceRegion, so an
        // exception from that call counts as issued.
        var copyIssued = false;
        var cpuRetired = false;
        try
        {
            // Подресурс источника: срез массива текстуры декодера, нулевой mip-уровень.
            var subresource = frame.ArraySlice * source.MipLevels;
            copyIssued = true;
            context.CopySubresourceRegion(
                staging, 0,
                0, 0, 0,
                texture, (uint)subresource,
                new Vortice.Mathematics.Box(0, 0, 0, frame.Width, frame.Height, 1));
            // NV12 uses 12 bits per pixel. 1920x1080 gives 3,110,400 bytes, against 8,294,400 for
            // BGRA. The long cast keeps the product from overflowing int.
            frame.Telemetry.RecordHardwareFrameTransfer(
                fourByteFormat
                    ? (long)frame.Width * frame.Height * 4
                    : (long)frame.Width * frame.Height * 3 / 2);

            var copyFence = 0UL;
            if (_fence is not null)
            {
                // The fence is created at 0, so the first copy signals 1 and counts as unfinished
                // until the GPU reaches it.
                copyFence = ++_fenceValue;
                _fenceContext!.Signal(_fence, copyFence);
            }

            // Команды копии и сигнала счётчика отправляются видеокарте до ожидания.
            context.Flush();

            // On a TryMap failure cpuRetired stays false, so finally submits the reservation for
            // GPU retirement.
            if (!TryMap(context, staging, copyFence, out var mapped, out failure))
            {
                return false;
            }

            // A successful Map means the copy has finished, so the source frame can be released
            // from the CPU side.
            cpuRetired = true;
            // Шаг строки обязан покрывать строку кадра: четыре байта на пиксель
            // для BGRA/BGRX, один байт на пиксель яркостной плоскости для NV12.
            var minimumRowPitch = fourByteFormat
                ? frame.Width * 4
                : frame.Width;
            if (mapped.DataPointer == IntPtr.Zero ||
                mapped.RowPitch < minimumRowPitch)
            {
                // _stagingMapped is not yet set here, so ReleaseMapping would not unmap. The
                // texture is unmapped directly instead.
                context.Unmap(staging, 0);
                failure = "буфер GPU-кадра недоступен для чтения.";
                return false;
            }

            _stagingMapped = true;
            var surface = fourByteFormat
                ? VideoSurfaceDescriptor.CreateRgbSrgb(true)
                : VideoSurfaceDescriptor.CreateNv12Srgb(frame.IsFullRange, frame.IsBt709);
            readback = new CameraCpuReadback(
                mapped.DataPointer,
                frame.Width,
                frame.Height,
                (int)mapped.RowPitch,
                surface);
            failure = null;
            return true;
        }
        finally
        {
            if (cpuRetired || !copyIssued)
                retirement.ReleaseAfterCpuCompletion(in reservation);
            else
            {
                retirement.Submit(in reservation);
                retirement.FlushSubmitted();
            }
        }
    }

    /// <summary>
    /// Ждёт завершения копии (по счётчику, если он есть) и отображает стейджинг
    /// для чтения, опрашивая Map без блокировки; ожидание ограничено CopyTimeout.
    /// </summary>
    private bool TryMap(
        ID3D11DeviceContext context,
        ID3D11Texture2D staging,
        ulong copyFence,
        out MappedSubresource mapped,
        out string? failure)
    {
        // One start timestamp serves both the fence wait and the Map polling, so the timeout
        // counts from one start across both.
        var stopwatch = Stopwatch.GetTimestamp();
        if (_fence is not null &&
            !TryWaitForFence(copyFence, stopwatch, out failure))
        {
            mapped = default;
            return false;
        }

        // SpinWait moves from spinning to yielding and sleeping as the iterations grow.
        var wait = new SpinWait();
        for (;;)
        {
            var result = context.Map(
                staging,
                0,
                MapMode.Read,
                MapFlags.DoNotWait,
                out mapped);
            if (result.Success)
            {
                failure = null;
                return true;
            }

            // Only WasStillDrawing, which DoNotWait returns while the copy runs, is retried. Any
            // other code fails at once.
            if (result.Code != ResultCode.WasStillDrawing.Code)
            {
                failure = $"чтение GPU-кадра: 0x{result.Code:X8}.";
                return false;
            }

            // Копия ещё идёт: повторяем, пока не истечёт тайм-аут.
            if (Stopwatch.GetElapsedTime(stopwatch) > CopyTimeout)
            {
                failure = $"видеокарта не скопировала кадр за {CopyTimeout.TotalMilliseconds:0} мс.";
                return false;
            }

            wait.SpinOnce();
        }
    }

    /// <summary>
    /// Ждёт, пока счётчик достигнет значения копии, через событие завершения;
    /// ожидание ограничено CopyTimeout от начала чтения.
    /// </summary>
    private bool TryWaitForFence(ulong value, long start, out string? failure)
    {
        var fence = _fence!;
        failure = null;
        // If the fence has already passed the value, no event is registered.
        if (fence.CompletedValue >= value)
            return true;

        try
        {
            // The Vortice wrapper throws SharpGenException when the call returns a failing
            // HRESULT, and that becomes the failure text.
            fence.SetEventOnCompletion(value, _copyCompleted);
        }
        catch (SharpGen.Runtime.SharpGenException ex)
        {
            failure = $"ожидание копии GPU-кадра: 0x{ex.ResultCode.Code:X8}.";
            return false;
        }

        // The counter is checked again after each wake. A signal left over from an earlier
        // registration, or a timed-out WaitOne, is then not taken as completion.
        while (fence.CompletedValue < value)
        {
            // The remaining time is recomputed on every pass, so repeated wakes never extend the
            // total wait.
            var remaining = CopyTimeout - Stopwatch.GetElapsedTime(start);
            if (remaining <= TimeSpan.Zero)
            {
                failure = $"видеокарта не скопировала кадр за {CopyTimeout.TotalMilliseconds:0} мс.";
                return false;
            }

            _copyCompleted.WaitOne(remaining);
        }

        return true;
    }

    private void EnsureDevice(in CameraD3D11DeviceBinding binding)
    {
        // All three identities must match. A restarted device with the same pointers still differs
        // by epoch.
        if (_device is not null &&
            _devicePointer == binding.DevicePointer &&
            _contextPointer == binding.ContextPointer &&
            _deviceEpoch == binding.DeviceEpoch)
        {
            return;
        }

        // Releasing first unmaps on the old context and folds the old retirement task into the
        // accumulated completion.
        ReleaseDevice();
        try
        {
            _device = OwnDevice(binding.DevicePointer);
            _context = OwnContext(binding.ContextPointer);
            _devicePointer = binding.DevicePointer;
            _contextPointer = binding.ContextPointer;
            _deviceEpoch = binding.DeviceEpoch;
            _gpuReadRetirement = new(in binding);
            CreateFence();
        }
        catch
        {
            // A partial bind is torn down so no half-built device state stays behind.
            ReleaseDevice();
            throw;
        }
    }

    private void CreateFence()
    {
        // Без ID3D11Device5/ID3D11DeviceContext4 счётчика нет, и чтение опрашивает Map.
        using var device5 = _device!.QueryInterfaceOrNull<ID3D11Device5>();
        var context4 = _context!.QueryInterfaceOrNull<ID3D11DeviceContext4>();
        SharpGen.Runtime.Result result = SharpGen.Runtime.Result.Fail;
        ID3D11Fence? fence = null;
        if (device5 is not null && context4 is not null)
            result = device5.CreateFence(0, FenceFlags.None, out fence);

        // On any failure the reader has no fence, and TryMap falls back to polling Map.
        if (result.Failure || fence is null)
        {
            fence?.Dispose();
            context4?.Dispose();
            DiagnosticsLogger.Warn(
                nameof(D3D11CameraFrameReader),
                $"No D3D11 fence (ID3D11Device5 {(device5 is null ? "absent" : "present")}, CreateFence 0x{result.Code:X8}): camera frame reads poll the map, slower by the system timer step.");
            return;
        }

        _fence = fence;
        _fenceContext = context4;
        // Each new fence starts at 0, so the counter restarts with it.
        _fenceValue = 0;
    }

    private ID3D11Texture2D EnsureStaging(Format format, int width, int height)
    {
        if (_staging is not null &&
            _stagingFormat == format &&
            _stagingWidth == width &&
            _stagingHeight == height)
        {
            return _staging;
        }

        _staging?.Dispose();
        // Nulling the field before creating keeps a throwing CreateTexture2D from leaving a
        // disposed texture in _staging.
        _staging = null;
        _staging = _device!.CreateTexture2D(new Texture2DDescription
        {
            Width = (uint)width,
            Height = (uint)height,
            MipLevels = 1,
            ArraySize = 1,
            Format = format,
            SampleDescription = new SampleDescription(1, 0),
            Usage = ResourceUsage.Staging,
            BindFlags = BindFlags.None,
            CPUAccessFlags = CpuAccessFlags.Read
        });
        _stagingFormat = format;
        _stagingWidth = width;
        _stagingHeight = height;
        return _staging;
    }

    private void ReleaseMapping()
    {
        if (!_stagingMapped)
        {
            return;
        }

        // The flag is cleared before Unmap, so an exception from Unmap does not cause a second
        // unmap later.
        _stagingMapped = false;
        _context!.Unmap(_staging, 0);
    }

    private void ReleaseDevice()
    {
        ReleaseMapping();
        // The retirement object is disposed first, and its Retirement task is then added to the
        // accumulated completion.
        _gpuReadRetirement?.Dispose();
        if (_gpuReadRetirement is not null)
            _gpuReadRetirementCompletion = Task.WhenAll(
                _gpuReadRetirementCompletion,
                _gpuReadRetirement.Retirement);
        _gpuReadRetirement = null;
        _staging?.Dispose();
        _staging = null;
        // Zeroed sizes, together with the null texture, make the next EnsureStaging create a new
        // texture.
        _stagingWidth = 0;
        _stagingHeight = 0;
        _fence?.Dispose();
        _fence = null;
        _fenceContext?.Dispose();
        _fenceContext = null;
        _context?.Dispose();
        _context = null;
        _device?.Dispose();
        _device = null;
        _devicePointer = IntPtr.Zero;
        _contextPointer = IntPtr.Zero;
        _deviceEpoch = 0;
    }

    private static ID3D11Device OwnDevice(nint pointer)
    {
        // The wrapper releases its reference on dispose, so AddRef keeps the caller's own
        // reference intact. If the constructor throws, the added reference is released.
        Marshal.AddRef(pointer);
        try
        {
            return new ID3D11Device(pointer);
        }
        catch
        {
            Marshal.Release(pointer);
            throw;
        }
    }

    private static ID3D11DeviceContext OwnContext(nint pointer)
    {
        // This follows the same reference rule as OwnDevice: the added reference belongs to the
        // wrapper, and it is released if construction fails.
        Marshal.AddRef(pointer);
        try
        {
            return new ID3D11DeviceContext(pointer);
        }
        catch
        {
            Marshal.Release(pointer);
            throw;
        }
    }

    public void Dispose()
    {
        // A repeated Dispose is ignored.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // The device is released before the event, which is disposed last.
        ReleaseDevice();
        _copyCompleted.Dispose();
    }
}
