/*
 * Adapts a seekable FileStream to FFmpeg's custom I/O interface, in either read or write mode
 * chosen at construction. A normal GCHandle to the instance is passed to FFmpeg as the opaque
 * pointer, and the static read, write and seek shims turn it back into the owner and use its
 * stream. A shim that throws stores the first exception and returns an I/O error code to FFmpeg;
 * ThrowIfCallbackFailed rethrows it later. Dispose frees the native context and buffer, then the
 * handle, and closes the stream unless leaveOpen was set.
 */
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using FFmpeg.AutoGen;
using CallaVia.Studio.Shared;

namespace CallaVia.Studio.Engine.FFmpeg;

/// <summary>
/// Exposes a stream-retaining AVIO context with a 64 KiB native buffer.
/// FFmpeg calls these shims from synchronous native worker code; callback exceptions never cross
/// the unmanaged boundary and are observed after FFmpeg returns a checked status.
/// </summary>
internal sealed class RetainedFileAvioContext : IDisposable
{
    private const int BufferSize = 64 * 1024;

    /// <summary>
    /// The delegates are held in static fields so the function pointers FFmpeg keeps never outlive
    /// the delegate objects behind them.
    /// </summary>
    private static readonly unsafe avio_alloc_context_read_packet
        ReadPacketCallback = ReadPacket;
    private static readonly unsafe avio_alloc_context_write_packet
        WritePacketCallback = WritePacket;
    private static readonly unsafe avio_alloc_context_seek
        SeekCallback = Seek;

    private const int IoError = 5; // EIO is -5 in FFmpeg's negative-error convention.

    private readonly FileStream _stream;
    private readonly bool _leaveOpen;
    private readonly bool _writeMode;

    /// <summary>
    /// Besides letting the shims find this instance, the handle keeps it reachable while native
    /// code holds only the opaque pointer.
    /// </summary>
    private GCHandle _selfHandle;
    private unsafe AVIOContext* _context;
    private ExceptionDispatchInfo? _callbackFailure;
    /// <summary>
    /// Zero while live and one once Dispose has started; Context and FlushToDisk check it.
    /// </summary>
    private int _disposeState;

    private unsafe RetainedFileAvioContext(FileStream stream, bool writeMode, bool leaveOpen)
    {
        ArgumentNullException.ThrowIfNull(stream);
        if (!stream.CanSeek)
        {
            throw new ArgumentException(
                "Retained FFmpeg file I/O requires a seekable stream.",
                nameof(stream));
        }
        if (writeMode && !stream.CanWrite)
        {
            throw new ArgumentException(
                "Retained FFmpeg output requires a writable stream.",
                nameof(stream));
        }
        if (!writeMode && !stream.CanRead)
        {
            throw new ArgumentException(
                "Retained FFmpeg input requires a readable stream.",
                nameof(stream));
        }

        _stream = stream;
        _leaveOpen = leaveOpen;
        _writeMode = writeMode;
        // The handle is allocated before the buffer because its pointer is passed to
        // avio_alloc_context, and each later failure path frees it again.
        _selfHandle = GCHandle.Alloc(this, GCHandleType.Normal);

        byte* buffer = (byte*)ffmpeg.av_malloc(BufferSize);
        if (buffer == null)
        {
            _selfHandle.Free();
            throw new OutOfMemoryException("FFmpeg could not allocate the retained file I/O buffer.");
        }

        // Only the callback for the chosen direction is passed, while seek is supplied in both
        // modes.
        avio_alloc_context_read_packet readCallback = writeMode ? null! : ReadPacketCallback;
        avio_alloc_context_write_packet writeCallback = writeMode ? WritePacketCallback : null!;
        _context = ffmpeg.avio_alloc_context(
            buffer,
            BufferSize,
            writeMode ? 1 : 0,
            (void*)GCHandle.ToIntPtr(_selfHandle),
            readCallback,
            writeCallback,
            SeekCallback);

        if (_context == null)
        {
            ffmpeg.av_free(buffer);
            _selfHandle.Free();
            throw new OutOfMemoryException("FFmpeg could not allocate a retained file AVIO context.");
        }
    }

    /// <summary>
    /// Returns the native context. The caller owns the surrounding AVFormat object and must free
    /// that first; this class releases the AVIO context afterward.
    /// </summary>
    internal unsafe AVIOContext* Context
    {
        get
        {
            ObjectDisposedException.ThrowIf(Volatile.Read(in _disposeState) != 0, this);
            return _context;
        }
    }

    internal static RetainedFileAvioContext CreateWriter(
        FileStream stream,
        bool leaveOpen = true)
    {
        return new RetainedFileAvioContext(stream, writeMode: true, leaveOpen);
    }

    internal static RetainedFileAvioContext CreateReader(
        FileStream stream,
        bool leaveOpen = true)
    {
        return new RetainedFileAvioContext(stream, writeMode: false, leaveOpen);
    }

    /// <summary>
    /// The order matters. avio_flush drives WritePacket for buffered bytes, and the stored failure
    /// is rethrown before the OS flush so a write error surfaces as its original exception. Only
    /// then is the file forced to disk.
    /// </summary>
    internal unsafe void FlushToDisk()
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(in _disposeState) != 0, this);
        if (!_writeMode)
        {
            throw new InvalidOperationException(
                "A retained FFmpeg input context cannot be flushed as output.");
        }

        ffmpeg.avio_flush(_context);
        ThrowIfCallbackFailed();
        _stream.Flush(flushToDisk: true);
    }

    internal void ThrowIfCallbackFailed()
    {
        // The failure is never cleared, so every later call throws it again.
        Volatile.Read(in _callbackFailure)?.Throw();
    }

    public unsafe void Dispose()
    {
        // Only the first caller gets past the exchange, so repeated calls return without freeing
        // anything twice.
        if (Interlocked.Exchange(ref _disposeState, 1) != 0)
        {
            return;
        }

        AVIOContext* context = _context;
        _context = null;
        if (context != null)
        {
            // The buffer pointer is read from the context first, because FFmpeg may have replaced
            // the original allocation and avio_context_free does not release it.
            byte* buffer = context->buffer;
            ffmpeg.avio_context_free(&context);
            if (buffer != null)
            {
                ffmpeg.av_free(buffer);
            }
        }

        if (_selfHandle.IsAllocated)
        {
            _selfHandle.Free();
        }

        if (!_leaveOpen)
        {
            _stream.Dispose();
        }
    }

    private static unsafe int ReadPacket(void* opaque, byte* buffer, int bufferSize)
    {
        RetainedFileAvioContext? owner = TryGetOwner(opaque);
        if (owner is null)
        {
            return FfmpegErrorCodes.FromErrno(IoError);
        }

        try
        {
            int read = owner._stream.Read(new Span<byte>(buffer, bufferSize));
            // End of stream is reported as AVERROR_EOF rather than as a zero count.
            return read == 0 ? ffmpeg.AVERROR_EOF : read;
        }
        catch (Exception failure)
        {
            owner.CaptureCallbackFailure(failure);
            return FfmpegErrorCodes.FromErrno(IoError);
        }
    }

    private static unsafe int WritePacket(void* opaque, byte* buffer, int bufferSize)
    {
        RetainedFileAvioContext? owner = TryGetOwner(opaque);
        if (owner is null)
        {
            return FfmpegErrorCodes.FromErrno(IoError);
        }

        try
        {
            owner._stream.Write(new ReadOnlySpan<byte>(buffer, bufferSize));
            // Stream.Write either writes every byte or throws, so the full size is reported.
            return bufferSize;
        }
        catch (Exception failure)
        {
            owner.CaptureCallbackFailure(failure);
            return FfmpegErrorCodes.FromErrno(IoError);
        }
    }

    private static unsafe long Seek(void* opaque, long offset, int whence)
    {
        RetainedFileAvioContext? owner = TryGetOwner(opaque);
        if (owner is null)
        {
            return FfmpegErrorCodes.FromErrno(IoError);
        }

        try
        {
            // AVSEEK_SIZE asks for the total length without moving the stream.
            if ((whence & ffmpeg.AVSEEK_SIZE) != 0)
            {
                return owner._stream.Length;
            }

            // Once AVSEEK_FORCE is removed, whence values 0, 1 and 2 equal SeekOrigin Begin,
            // Current and End, so the cast is direct; any other value returns EINVAL.
            int origin = whence & ~ffmpeg.AVSEEK_FORCE;
            if (origin is not (0 or 1 or 2))
            {
                return FfmpegErrorCodes.FromErrno(ffmpeg.EINVAL);
            }

            return owner._stream.Seek(offset, (SeekOrigin)origin);
        }
        catch (Exception failure)
        {
            owner.CaptureCallbackFailure(failure);
            return FfmpegErrorCodes.FromErrno(IoError);
        }
    }

    private static unsafe RetainedFileAvioContext? TryGetOwner(void* opaque)
    {
        // A null opaque, or any exception while recovering the handle, yields null, which each
        // shim turns into an I/O error.
        if (opaque == null)
        {
            return null;
        }

        try
        {
            GCHandle handle = GCHandle.FromIntPtr((nint)opaque);
            return handle.Target as RetainedFileAvioContext;
        }
        catch (Exception)
        {
            return null;
        }
    }

    private void CaptureCallbackFailure(Exception failure)
    {
        // Comparing against null keeps only the first captured failure, and later ones are
        // dropped.
        Interlocked.CompareExchange(
            ref _callbackFailure,
            ExceptionDispatchInfo.Capture(failure),
            null);
    }
}
