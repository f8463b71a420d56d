using System;
using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Runtime.CompilerServices;
using System.Threading;

namespace CallaVia.Studio.VCamSource.Protocol;

/// <summary>
/// Пиксельный transport виртуальной камеры (v5).
/// Отдельная mmap: 64-байтный seqlock-заголовок + два CPU-слота NV12.
/// Продюсер копирует кадр ВО ВТОРОЙ (неактивный) слот и только затем
/// ПУБЛИКУЕТ его через sequence. Клиент камеры читает кадр целиком ТОЛЬКО
/// при чётном sequence и отбрасывает копию, если за время чтения sequence
/// ушёл дальше чем на одну публикацию. Заголовок мутирует только писатель;
/// клиент только читает.
/// </summary>
public sealed unsafe partial class VCamSharedPixels : IDisposable
{
    public const int HeaderSize = 64;

    // [Layout]
    private const int OffWidth = 0;       // uint32
    private const int OffHeight = 4;       // uint32
    private const int OffStrideY = 8;       // uint32
    private const int OffStrideUV = 12;       // uint32 (interleaved UV bytes per row)
    private const int OffActiveSlot = 16;      // int32  (опубликованный слот)
    private const int OffSequence = 20;      // int64  seqlock: чётный=стабилен
    private const int OffFrameCounter = 28;      // uint64
    private const int OffPtsNs = 36;      // int64  (pts продюсера)
    private const int OffHeartbeat = 44;      // int64 DateTime.UtcNow.Ticks — продюсер жив

    private readonly MemoryMappedFile _mmf;
    private readonly MemoryMappedViewAccessor _view;
    private readonly bool _ownsMap;
    private readonly int _frameSize;       // strideY*h + strideUV*(h/2)
    private byte* _basePtr;
    private bool _ptrAcquired;
    private bool _disposed;
    private bool _cleanupComplete;
    private VCamSharedFrameMetadata? _pairedMetadataWriter;

    public int Width { get; }
    public int Height { get; }
    public int StrideY { get; }
    public int StrideUV { get; }

    public long PixelsSize => _frameSize;

    private VCamSharedPixels(
        MemoryMappedFile mmf,
        MemoryMappedViewAccessor view,
        byte* basePtr,
        bool ownsMap,
        int width, int height, int strideY, int strideUV, int frameSize)
    {
        _mmf = mmf;
        _view = view;
        _basePtr = basePtr;
        _ptrAcquired = true;
        _ownsMap = ownsMap;
        _frameSize = frameSize;
        Width = width;
        Height = height;
        StrideY = strideY;
        StrideUV = strideUV;
    }

    /// <summary>
    /// Создаёт буфер в writer-режиме (создатель буфера пишет кадры, клиент только читает).
    /// Layout: 64-байт заголовок + 2 NV12-слота (strideUV=strideY — interleaved UV).
    /// Если файл уже достаточно большой для нового разрешения — его размер не меняется.
    /// Рост файла повторяется до ~0,5с, пока старый mapping может ещё удерживаться клиентом.
    /// </summary>
    public static VCamSharedPixels CreateWriter(int width, int height, string? filePath = null)
    {
        filePath ??= VCamProtocol.PixelsFilePath;
        var dir = Path.GetDirectoryName(filePath);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

        int strideY = width;
        int strideUV = width;
        // Full-resolution Y rows plus half as many interleaved UV rows: at 1920x1080 that is
        // 1920*1080 + 1920*540 = 3,110,400 bytes per slot.
        int frameSize = strideY * height + strideUV * (height / 2);
        // Two slots follow the header; long arithmetic keeps the total from overflowing at
        // 8192x8192.
        long needed = HeaderSize + (long)frameSize * 2L;

        // Открываем (или создаём) файл-буфер. ShareReadWrite —
        // клиент читает параллельно без блокировки продюсера.
        var fs = new FileStream(filePath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
        if (fs.Length < needed)
        {
            // Grow. Retry-on-IOException: старый mapping может ещё
            // отпускаться клиентом — несколько попыток по 100 мс.
            bool grown = false;
            // Up to six attempts with five sleeps of 100 ms in between; the filter lets the final
            // IOException end the loop, after which the failure is reported below.
            for (var attempt = 0; attempt < 6 && !grown; attempt++)
            {
                try { fs.SetLength(needed); grown = true; }
                catch (IOException) when (attempt < 5) { Thread.Sleep(100); }
            }
            if (!grown)
            {
                fs.Dispose();
                throw new IOException($"pixels mmap grow to {needed} failed (файл удерживается чужой mapped-секцией): {filePath}");
            }
        }

        // Даём клиенту камеры право чтения файла-буфера.
        FileAclHelper.GrantReadAccess(filePath);

        MemoryMappedFile? mmf = null;
        MemoryMappedViewAccessor? view = null;
        try
        {
            // leaveOpen is false, so from here the map owns the FileStream and disposing it closes
            // the file.
            mmf = MemoryMappedFile.CreateFromFile(fs, null, 0L, MemoryMappedFileAccess.ReadWrite, HandleInheritability.None, leaveOpen: false);
            view = mmf.CreateViewAccessor(0, needed, MemoryMappedFileAccess.ReadWrite);
            byte* p = null;
            view.SafeMemoryMappedViewHandle.AcquirePointer(ref p);

            // Инициализация заголовка: geometry, slot=0, seq=0,
            // счётчики обнулены, heartbeat = сейчас.
            *(uint*)(p + OffWidth) = (uint)width;
            *(uint*)(p + OffHeight) = (uint)height;
            *(uint*)(p + OffStrideY) = (uint)strideY;
            *(uint*)(p + OffStrideUV) = (uint)strideUV;
            *(int*)(p + OffActiveSlot) = 0;
            *(long*)(p + OffSequence) = 0;
            *(long*)(p + OffFrameCounter) = 0;
            *(long*)(p + OffPtsNs) = 0;
            *(long*)(p + OffHeartbeat) = DateTime.UtcNow.Ticks;

            return new VCamSharedPixels(mmf, view, p, true, width, height, strideY, strideUV, frameSize);
        }
        catch { view?.Dispose(); mmf?.Dispose(); throw; }
    }

    /// <summary>
    /// Открывает буфер в reader-режиме. Геометрия берётся из заголовка;
    /// при отсутствии файла, неверной геометрии или коротком файле — null.
    /// </summary>
    public static VCamSharedPixels? TryOpenReader(string? filePath = null)
    {
        filePath ??= VCamProtocol.PixelsFilePath;
        MemoryMappedFile? mmf = null;
        MemoryMappedViewAccessor? view = null;
        bool ptrAcquired = false;
        try
        {
            if (!File.Exists(filePath)) return null;

            var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            long length = fs.Length;
            if (length < HeaderSize)
            {
                fs.Dispose();
                return null;
            }

            mmf = MemoryMappedFile.CreateFromFile(fs, null, 0L, MemoryMappedFileAccess.Read, HandleInheritability.None, leaveOpen: false);
            view = mmf.CreateViewAccessor(0, length, MemoryMappedFileAccess.Read);
            byte* p = null;
            view.SafeMemoryMappedViewHandle.AcquirePointer(ref p);
            ptrAcquired = true;

            int width = (int)*(uint*)(p + OffWidth);
            int height = (int)*(uint*)(p + OffHeight);
            int strideY = (int)*(uint*)(p + OffStrideY);
            int strideUV = (int)*(uint*)(p + OffStrideUV);
            // Geometry is read straight from a file another process writes, so zero, negative or
            // oversized values are refused before any size is computed.
            if (width is <= 0 or > 8192 || height is <= 0 or > 8192
                || strideY is <= 0 or > 8192 || strideUV is <= 0 or > 8192)
            {
                return null;
            }

            int frameSize = strideY * height + strideUV * (height / 2);
            // The file must hold both slots of the size the header claims, or copies would run
            // past the mapping.
            if (length < HeaderSize + (long)frameSize * 2L) return null;

            var reader = new VCamSharedPixels(mmf, view, p, false, width, height, strideY, strideUV, frameSize);
            // Clearing the locals passes ownership to the reader, so the finally block does not
            // release it.
            mmf = null;
            view = null;
            return reader;
        }
        catch (Exception)
        {
            return null;
        }
        finally
        {
            if (view is not null)
            {
                if (ptrAcquired) view.SafeMemoryMappedViewHandle.ReleasePointer();
                view.Dispose();
            }
            mmf?.Dispose();
        }
    }

    /// <summary>
    /// Копирует кадр NV12 в неактивный слот и публикует его.
    /// Пока идёт копия, sequence нечётный.
    /// </summary>
    public void WriteFrame(nint yPtr, int srcStrideY, nint uvPtr, int srcStrideUV, ulong frameCounter, long ptsNs, bool flipHorizontal = false)
    {
        // A reader, a disposed instance or an unmapped pointer silently drops the frame.
        if (_disposed || !_ownsMap || _basePtr == null) return;
        // Once paired metadata owns publication, raw writes are refused so pixels cannot fall out
        // of step with their records.
        if (_pairedMetadataWriter is not null)
        {
            throw new InvalidOperationException("Raw writes cannot overwrite pixels owned by paired metadata publication.");
        }
        // Source rows shorter than the destination strides would be read past their end, so such
        // frames are dropped.
        if (yPtr == IntPtr.Zero || uvPtr == IntPtr.Zero || srcStrideY < StrideY || srcStrideUV < StrideUV) return;

        int activeSlot = *(int*)(_basePtr + OffActiveSlot);
        // Writing into the inactive slot lets readers keep copying the published slot while this
        // copy runs.
        int writeSlot = 1 - activeSlot;
        long sequence = *(long*)(_basePtr + OffSequence);
        *(long*)(_basePtr + OffSequence) = sequence + 1;
        Thread.MemoryBarrier();

        CopyPixelsToSlot(writeSlot, yPtr, srcStrideY, uvPtr, srcStrideUV, flipHorizontal);
        // The sequence captured before the increment is passed on, so publication can derive the
        // next even value from it.
        PublishPixelSlot(writeSlot, sequence, frameCounter, ptsNs);
    }

    private void CopyPixelsToSlot(int writeSlot, nint yPtr, int srcStrideY, nint uvPtr, int srcStrideUV, bool flipHorizontal)
    {
        byte* dstY = _basePtr + HeaderSize + (long)writeSlot * _frameSize;
        byte* dstUV = dstY + (long)StrideY * Height;
        byte* srcY = (byte*)yPtr;
        byte* srcUV = (byte*)uvPtr;

        if (!flipHorizontal)
        {
            for (int row = 0; row < Height; row++)
            {
                Buffer.MemoryCopy(srcY + (long)row * srcStrideY, dstY + (long)row * StrideY, StrideY, StrideY);
            }
            for (int row = 0; row < Height / 2; row++)
            {
                Buffer.MemoryCopy(srcUV + (long)row * srcStrideUV, dstUV + (long)row * StrideUV, StrideUV, StrideUV);
            }
            return;
        }

        // Зеркало по горизонтали: Y побайтно, UV парами (U,V).
        for (int row = 0; row < Height; row++)
        {
            byte* src = srcY + (long)row * srcStrideY;
            byte* dst = dstY + (long)row * StrideY;
            for (int x = 0; x < StrideY; x++)
            {
                // The mirrored source index counts down from StrideY - 1; StrideY equals the width
                // here, so it covers exactly the visible row.
                dst[x] = src[StrideY - 1 - x];
            }
        }

        // Each UV pair is two bytes, so it is mirrored as one ushort to keep U and V in order.
        int uvPairs = StrideUV / 2;
        for (int row = 0; row < Height / 2; row++)
        {
            ushort* src = (ushort*)(srcUV + (long)row * srcStrideUV);
            ushort* dst = (ushort*)(dstUV + (long)row * StrideUV);
            for (int x = 0; x < uvPairs; x++)
            {
                dst[x] = src[uvPairs - 1 - x];
            }
        }
    }

    /// <summary>
    /// Копирует опубликованный кадр в <paramref name="destination"/>.
    /// false — кадра ещё нет, идёт запись, геометрия сменилась или копия порвана.
    /// </summary>
    public bool TryReadFrame(nint destination, int destLength)
    {
        if (_disposed || _ownsMap || _basePtr == null) return false;
        if (destLength < _frameSize || destination == IntPtr.Zero) return false;
        // A header whose geometry no longer matches this reader means the writer restarted or
        // stopped, so the old frame layout cannot be used.
        if ((int)*(uint*)(_basePtr + OffWidth) != Width || (int)*(uint*)(_basePtr + OffHeight) != Height) return false;

        long sequence = *(long*)(_basePtr + OffSequence);
        // Zero means nothing has been published yet or the writer has stopped; an odd value means
        // a copy is still in progress.
        if (sequence == 0) return false;
        if (sequence % 2 != 0) return false;
        Thread.MemoryBarrier();

        int slot = *(int*)(_basePtr + OffActiveSlot);
        // The slot index comes from shared memory and is checked before it is used to compute an
        // address.
        if ((uint)slot > 1u) return false;
        Buffer.MemoryCopy(_basePtr + HeaderSize + (long)slot * _frameSize, (void*)destination, destLength, _frameSize);
        Thread.MemoryBarrier();

        // A difference of at most 2 means at most one publication finished during the copy; the
        // writer always uses the other slot, so the slot being read was not overwritten. Example:
        // read at 10 and then seeing 12 is accepted, seeing 13 is not.
        return *(long*)(_basePtr + OffSequence) - sequence <= 2;
    }

    public void ReadLatestFrame(out ulong frameCounter, out long ptsNs)
    {
        if (_disposed || _basePtr == null)
        {
            frameCounter = 0;
            ptsNs = 0;
            return;
        }
        // These two fields are read without the sequence check, so they may belong to different
        // frames.
        frameCounter = (ulong)*(long*)(_basePtr + OffFrameCounter);
        ptsNs = *(long*)(_basePtr + OffPtsNs);
    }

    /// <summary>Heartbeat продюсера не старше 2 секунд.</summary>
    public bool IsProducerAlive()
    {
        if (_disposed || _basePtr == null) return false;
        long heartbeat = *(long*)(_basePtr + OffHeartbeat);
        // Ticks are 100 ns units, so the limit is 20,000,000 ticks; a clock that moves backwards
        // also counts as alive.
        return DateTime.UtcNow.Ticks - heartbeat < TimeSpan.TicksPerSecond * 2;
    }

    /// <summary>
    /// Маппинг не освобождён И геометрия в заголовке совпадает с геометрией
    /// этого экземпляра (W/H).
    /// </summary>
    public unsafe bool IsGeometryCurrent()
    {
        if (_disposed || _basePtr == null) return false;
        return *(uint*)(_basePtr + OffWidth) == (uint)Width
            && *(uint*)(_basePtr + OffHeight) == (uint)Height;
    }

    public void Dispose()
    {
        // Cleanup runs once; later calls return at once.
        if (_cleanupComplete) return;
        _disposed = true;
        if (_ptrAcquired)
        {
            if (_ownsMap && _basePtr != null)
            {
                // Писатель гасит геометрию и sequence — клиент перестаёт читать кадры.
                *(uint*)(_basePtr + OffWidth) = 0;
                *(uint*)(_basePtr + OffHeight) = 0;
                Thread.MemoryBarrier();
                *(long*)(_basePtr + OffSequence) = 0;
            }
            // The pointer must be released before the view is disposed, or the view handle stays
            // referenced.
            _view.SafeMemoryMappedViewHandle.ReleasePointer();
            _ptrAcquired = false;
        }
        _basePtr = null;
        _pairedMetadataWriter = null;
        _view.Dispose();
        _mmf.Dispose();
        _cleanupComplete = true;
    }
}
