/*
 * Sends the output of FFmpeg's HLS muxer through temporary files and uploads each finished file by
 * HTTP PUT. Attach sets Open and Close as the format context's io_open and io_close2 callbacks.
 * Open writes each child output into a delete-on-close temp file, tracked in _activeIo by its
 * AVIOContext address. Close flushes, uploads and releases that file. The first negative error is
 * kept and sets _epochFailed, after which Open refuses new outputs and Close skips uploads.
 * ConsumeIoError reports kept or pending errors, and CloseRemainingActiveIo releases whatever
 * FFmpeg left open.
 */
using System.Runtime.InteropServices;
using System.Diagnostics.CodeAnalysis;
using FFmpeg.AutoGen;
using CallaVia.Studio.Engine.FFmpeg;
using CallaVia.Studio.Shared;

namespace CallaVia.Studio.Engine.FFmpeg.Streaming;
internal sealed unsafe class HlsAvioOwner : IDisposable
{
    private readonly Uri _rootEndpoint;
    private readonly TimeSpan _timeout;
    private readonly Func<bool> _interrupted;
    /// <summary>
    /// Kept in fields so the delegates handed to native code stay reachable for this owner's
    /// lifetime.
    /// </summary>
    private readonly AVFormatContext_io_open _openCallback;
    private readonly AVFormatContext_io_close2 _closeCallback;
    private readonly HttpClient _http;
    /// <summary>
    /// _lastIoError holds the first negative error until ConsumeIoError clears it; _epochFailed is
    /// set by every retained error and nothing in this class clears it.
    /// </summary>
    private int _lastIoError, _epochFailed;
    private bool _publishedSegment;
    private int _publishedMediaPlaylist;
    private int _disposed;
    /// <summary>
    /// True only after a root-playlist upload that followed at least one .ts upload, as recorded by
    /// ObserveSuccessfulUpload.
    /// </summary>
    internal bool HasPublishedMediaPlaylist => Volatile.Read(ref _publishedMediaPlaylist) != 0;
    private readonly Lock _activeIoGate = new(); private sealed record Child(RetainedFileAvioContext Io, FileStream File, string Endpoint);
    private readonly Dictionary<nint, Child> _activeIo = [];
    /// <summary>
    /// Children whose disposal threw; they stay counted in ActiveIoCount and make ConsumeIoError
    /// report AVERROR_EXTERNAL.
    /// </summary>
    private readonly List<Child> _unresolvedIo = [];
    internal HlsAvioOwner(string rootEndpoint, bool verifyTlsPeer, int timeoutSeconds, Func<bool> interrupted)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(rootEndpoint); ArgumentNullException.ThrowIfNull(interrupted); ArgumentOutOfRangeException.ThrowIfNegativeOrZero(timeoutSeconds);
        _rootEndpoint = new(rootEndpoint, UriKind.Absolute);
        // Plain HTTP may pass verifyTlsPeer as false; only HTTPS rejects turning certificate
        // checks off.
        if (_rootEndpoint.Scheme == Uri.UriSchemeHttps && !verifyTlsPeer) throw new ArgumentException("HTTPS HLS cannot disable certificate validation.", nameof(verifyTlsPeer));
        _timeout = TimeSpan.FromSeconds(timeoutSeconds);
        _interrupted = interrupted;
        _openCallback = Open;
        _closeCallback = Close;
        // No client-wide timeout, because HlsHttpUpload.Put bounds each request with its own
        // cancellation token built from _timeout.
        _http = new(HlsHttpUpload.CreateHandler(rootEndpoint)) { Timeout = Timeout.InfiniteTimeSpan };
    }

    internal void Attach(AVFormatContext* formatContext)
    {
        if (formatContext is null) throw new ArgumentNullException(nameof(formatContext));
        formatContext->io_open = _openCallback;
        formatContext->io_close2 = _closeCallback;
    }
    internal int ActiveIoCount { get { using var scope = _activeIoGate.EnterScope(); return checked(_activeIo.Count + _unresolvedIo.Count); } }
    internal int ConsumeIoError()
    {
        // A kept error wins and is cleared in the same step; otherwise unresolved children or a
        // context error are reported without clearing anything.
        int retained = Interlocked.Exchange(ref _lastIoError, 0);
        if (retained < 0) return retained;
        using (_activeIoGate.EnterScope())
        {
            if (_unresolvedIo.Count != 0) return ffmpeg.AVERROR_EXTERNAL;
            foreach (var child in _activeIo.Values)
            {
                var error = child.Io.Context->error;
                if (error < 0) return error;
            }
        }
        return 0;
    }
    /// <summary>
    /// Releases children FFmpeg never closed, without uploading them, and disposes the owner only
    /// if no active or unresolved child remains.
    /// </summary>
    internal int CloseRemainingActiveIo()
    {
        Child[] children;
        using (var scope = _activeIoGate.EnterScope())
        {
            children = [.. _activeIo.Values]; _activeIo.Clear();
        }
        foreach (var child in children) ReleaseChild(child);
        var error = ConsumeIoError();
        if (ActiveIoCount == 0) Dispose();
        return error;
    }
    private int Open(AVFormatContext* formatContext, AVIOContext** ioContext, string childEndpoint, int flags, AVDictionary** options)
    {
        Child? child = null;
        FileStream? file = null;
        try
        {
            // A null pointer, a disposed or failed owner, an open without the write flag, or an
            // endpoint outside the root's directory is refused with InvalidArgument, which also
            // sets _epochFailed.
            if (formatContext is null || ioContext is null || Volatile.Read(ref _disposed) != 0 || Volatile.Read(ref _epochFailed) != 0 || (flags & ffmpeg.AVIO_FLAG_WRITE) == 0 || !HlsStreamingMuxerPolicy.IsChildEndpointAllowed(_rootEndpoint.OriginalString, childEndpoint))
                return RetainIoError(FfmpegErrorCodes.InvalidArgument);
            if (_interrupted())
                return RetainIoError(ffmpeg.AVERROR_EXIT);
            FileStreamOptions fileOptions = new()
            {
                Mode = FileMode.CreateNew, Access = FileAccess.ReadWrite, Share = FileShare.None, BufferSize = 65536,
                Options = FileOptions.DeleteOnClose | FileOptions.SequentialScan
            };
            if (!OperatingSystem.IsWindows()) fileOptions.UnixCreateMode = UnixFileMode.UserWrite | UnixFileMode.UserRead;
            // CreateNew with a random name never reuses an existing file, and DeleteOnClose
            // removes the buffer once the child is released.
            file = new(Path.Combine(Path.GetTempPath(), $"callavia-hls-{Guid.NewGuid():N}.tmp"), fileOptions);
            child = new(RetainedFileAvioContext.CreateWriter(file, true), file, childEndpoint);
            var key = (nint)child.Io.Context;
            using (_activeIoGate.EnterScope()) _activeIo.Add(key, child);
            *ioContext = child.Io.Context;
            return 0;
        }
        catch (Exception exception)
        {
            // Before the child exists only the file needs disposing; after that, ReleaseChild
            // disposes both.
            if (child is null) file?.Dispose();
            else ReleaseChild(child);
            return RetainIoError(MapFailure(exception));
        }
    }
    private int Close(AVFormatContext* formatContext, AVIOContext* ioContext)
    {
        if (ioContext is null) return 0;
        Child child;
        using (var scope = _activeIoGate.EnterScope())
        {
            // Contexts not opened here, or already closed, are ignored and return success.
            if (!_activeIo.Remove((nint)ioContext, out child!)) return 0;
        }
        int result = 0;
        try
        {
            // The flush pushes buffered bytes into the temp file and can set ioContext->error, so
            // the error checks come after it.
            ffmpeg.avio_flush(ioContext);
            child.Io.ThrowIfCallbackFailed();
            if (ioContext->error < 0) return RetainIoError(ioContext->error);
            // After any earlier failure the finished file is discarded instead of uploaded.
            if (Volatile.Read(ref _epochFailed) != 0) return RetainIoError(ffmpeg.AVERROR_EXTERNAL);
            child.File.Flush();
            // Rewound so StreamContent sends the file from its first byte.
            child.File.Position = 0;
            HlsHttpUpload.Put(_http, child.File, child.Endpoint, _timeout, _interrupted);
            ObserveSuccessfulUpload(child.Endpoint);
        }
        catch (Exception exception)
        {
            result = RetainIoError(MapFailure(exception));
        }
        finally
        {
            // Runs on success and on failure, so the temp file is released after every upload
            // attempt.
            ReleaseChild(child);
        }
        return result;
    }
    /// <summary>
    /// Example: uploading .../seg1.ts sets _publishedSegment, and a later upload of the root URI
    /// sets the playlist flag; a root upload before any .ts upload leaves the flag unset.
    /// </summary>
    internal void ObserveSuccessfulUpload(string endpoint)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(endpoint);
        var parsed = new Uri(endpoint, UriKind.Absolute);
        if (Uri.Compare(parsed, _rootEndpoint, UriComponents.AbsoluteUri, UriFormat.UriEscaped, StringComparison.Ordinal) == 0)
        {
            if (_publishedSegment) Volatile.Write(ref _publishedMediaPlaylist, 1);
        }
        else if (parsed.AbsolutePath.EndsWith(".ts", StringComparison.Ordinal)) _publishedSegment = true;
    }
    /// <summary>
    /// If disposal throws, the child is parked in _unresolvedIo and the failure is kept.
    /// </summary>
    private void ReleaseChild(Child child)
    {
        try { child.Io.Dispose(); child.File.Dispose(); }
        catch (Exception exception)
        {
            using (var scope = _activeIoGate.EnterScope()) _unresolvedIo.Add(child);
            RetainIoError(MapFailure(exception));
        }
    }
    /// <summary>
    /// Cancellation, from either the timeout or the interrupt poll, becomes AVERROR_EXIT. An HTTP
    /// status maps to the matching AVERROR_HTTP code, with 500 and above as a server error and any
    /// other status as other 4xx.
    /// </summary>
    private static int MapFailure(Exception failure)
    {
        if (failure is OperationCanceledException) return ffmpeg.AVERROR_EXIT;
        if (failure is HttpRequestException { StatusCode: { } status }) return status switch
        {
            System.Net.HttpStatusCode.BadRequest => ffmpeg.AVERROR_HTTP_BAD_REQUEST,
            System.Net.HttpStatusCode.Unauthorized => ffmpeg.AVERROR_HTTP_UNAUTHORIZED,
            System.Net.HttpStatusCode.Forbidden => ffmpeg.AVERROR_HTTP_FORBIDDEN,
            System.Net.HttpStatusCode.NotFound => ffmpeg.AVERROR_HTTP_NOT_FOUND,
            _ when (int)status >= 500 => ffmpeg.AVERROR_HTTP_SERVER_ERROR,
            _ => ffmpeg.AVERROR_HTTP_OTHER_4XX
        };
        // Walks the inner-exception chain for a socket error and converts its native code through
        // errno mapping; anything else becomes AVERROR_EXTERNAL.
        for (var current = failure; current is not null; current = current.InnerException)
            if (current is System.Net.Sockets.SocketException socket) return FfmpegErrorCodes.FromErrno(socket.NativeErrorCode);
        return ffmpeg.AVERROR_EXTERNAL;
    }
    private int RetainIoError(int error)
    {
        if (error >= 0) return error;
        // CompareExchange keeps only the first error since the last ConsumeIoError; later errors
        // still set _epochFailed.
        Interlocked.CompareExchange(ref _lastIoError, error, 0);
        Volatile.Write(ref _epochFailed, 1);
        return error;
    }
    public void Dispose()
    {
        // Only the first call disposes the HttpClient; the _disposed flag also makes later Open
        // calls fail.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        _http.Dispose();
    }
}
