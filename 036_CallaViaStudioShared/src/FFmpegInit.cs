/*
 * Binds FFmpeg once and sends each native log line through one path: level filter, native error
 * capture, MJPEG repeat gate, formatting, redaction of registered endpoints, and then either the
 * bounded store or the diagnostic sink. Sync guards initialisation, the stored logs and the
 * endpoint list; the sink and the capture flag are read without it. GetStoredLogs only gains lines
 * after UseSpecificLogCallback, and endpoint leases stay active until they are disposed.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using FFmpeg.AutoGen;

namespace CallaVia.Studio.Shared;

/// <summary>
/// Binds the bundled FFmpeg libraries once and routes FFmpeg's log output: to the diagnostic sink by
/// default, or into a bounded store while a caller collects it. Missing or incompatible libraries are
/// reported through the sink and Trace, not thrown; FFmpeg calls made afterwards fail on their own.
/// </summary>
public static unsafe class FFmpegInit
{
    private const int LineBytes = 1024;
    private static readonly Lock Sync = new();
    /// <summary>
    /// Held in a static field so the delegate handed to native code stays reachable for the life of
    /// the process.
    /// </summary>
    private static readonly av_log_set_callback_callback LogCallback = OnLog;
    private static readonly BoundedFfmpegLogBuffer StoredLogs = new(256 * 1024, 4096);
    /// <summary>
    /// Stopwatch.Frequency is ticks per second, so the gate receives ten seconds expressed in
    /// timestamp ticks.
    /// </summary>
    private static readonly MjpegDiagnosticLogGate MjpegGate = new(Stopwatch.Frequency * 10);
    private static readonly List<SensitiveEndpoint> SensitiveEndpoints = [];
    private static Action<FfmpegLogLevelEnum, string>? _diagnosticLogSink;
    private static bool _initialised;
    private static volatile bool _capturing;

    public static bool IsAvailable { get; private set; }

    public static Action<FfmpegLogLevelEnum, string>? DiagnosticLogSink
    {
        get => Volatile.Read(ref _diagnosticLogSink);
        set => Volatile.Write(ref _diagnosticLogSink, value);
    }

    /// <summary>
    /// Clears the sink only if it is still the given one, so a sink that someone installed later
    /// stays in place.
    /// </summary>
    public static bool TryRemoveDiagnosticLogSink(Action<FfmpegLogLevelEnum, string> sink) =>
        ReferenceEquals(Interlocked.CompareExchange(ref _diagnosticLogSink, null, sink), sink);

    public static void Initialise(
        FfmpegLogLevelEnum logLevel = FfmpegLogLevelEnum.AV_LOG_WARNING,
        string? libraryDirectory = null)
    {
        using (Sync.EnterScope())
        {
            if (_initialised) return;
            // Set before the load attempt, so a failed load is not retried and later calls ignore
            // their arguments.
            _initialised = true;
            ffmpeg.RootPath = libraryDirectory ?? FFmpegOptions.LibDirPath;
            try
            {
                // This is the first native call, so a missing or mismatched library throws here
                // and lands in the catch below.
                var version = ffmpeg.av_version_info();
                ffmpeg.av_log_set_level((int)logLevel);
                ffmpeg.av_log_set_callback(LogCallback);
                IsAvailable = true;
                Trace.TraceInformation($"FFmpeg {version} loaded from {ffmpeg.RootPath}.");
            }
            catch (Exception exception) when (exception is DllNotFoundException or EntryPointNotFoundException
                                                  or NotSupportedException or BadImageFormatException)
            {
                var message = $"FFmpeg libraries are unavailable in {ffmpeg.RootPath}: {exception.Message}";
                Trace.TraceWarning(message);
                DiagnosticLogSink?.Invoke(FfmpegLogLevelEnum.AV_LOG_ERROR, message);
            }
        }
    }

    /// <summary>Collects FFmpeg log lines instead of forwarding them, optionally dropping older ones.</summary>
    public static void UseSpecificLogCallback(bool clearStoredLogs)
    {
        using (Sync.EnterScope())
        {
            if (clearStoredLogs) StoredLogs.Clear();
            _capturing = true;
        }
    }

    /// <summary>
    /// Runs without Sync, so a Forward that has already passed the check may still store its line.
    /// </summary>
    public static void UseDefaultLogCallback() => _capturing = false;

    public static string GetStoredLogs(bool clear)
    {
        using (Sync.EnterScope()) return StoredLogs.GetSnapshot(clear);
    }

    /// <summary>
    /// While the lease is held, log lines show the public endpoint instead of the stream URL and
    /// never the stream key.
    /// </summary>
    public static IDisposable RegisterSensitiveLogEndpoint(string? streamUrl, string? publicEndpoint, string? streamKey)
    {
        var endpoint = new SensitiveEndpoint(streamUrl, publicEndpoint, streamKey);
        using (Sync.EnterScope()) SensitiveEndpoints.Add(endpoint);
        return endpoint;
    }

    public static bool RegisterMjpegLogAggregation(nint codecContext) => MjpegGate.Register(codecContext);

    /// <summary>Stops gating the context; the returned retirement reports what was suppressed.</summary>
    public static MjpegLogRetirement? RetireMjpegLogAggregation(nint codecContext)
    {
        if (codecContext == 0) return null;
        var summaries = MjpegGate.Reset(codecContext);
        // Null when no suppressed lines were recorded, which leaves callers nothing to publish.
        return summaries.Length == 0 ? null : new MjpegLogRetirement(summaries);
    }

    public sealed class MjpegLogRetirement
    {
        private readonly MjpegDiagnosticLogGate.Summary[] _summaries;

        internal MjpegLogRetirement(MjpegDiagnosticLogGate.Summary[] summaries) => _summaries = summaries;

        /// <summary>
        /// Goes through Forward, so the summaries are redacted and captured like any other line.
        /// </summary>
        public void Publish()
        {
            foreach (var summary in _summaries)
                Forward(summary.Level, $"MJPEG decoder: {summary.Suppressed} repeated \"{summary.Format.TrimEnd()}\" suppressed");
        }
    }

    private static void OnLog(void* context, int level, string format, byte* arguments)
    {
        // FFmpeg levels grow with verbosity, so a line above the configured level is dropped
        // before any other work.
        if (level > ffmpeg.av_log_get_level()) return;
        // Runs before the MJPEG gate, so error capture also sees lines that the gate then
        // suppresses.
        FfmpegNativeErrorCapture.Observe((nint)context, level, format);
        if (!MjpegGate.TryAdmit((nint)context, level, format, Stopwatch.GetTimestamp(), out var suppressed)) return;

        var line = stackalloc byte[LineBytes];
        var printPrefix = 1;
        // Passing the buffer size keeps the formatted line inside the stack buffer; a negative
        // result drops the line.
        if (ffmpeg.av_log_format_line2(context, level, format, arguments, line, LineBytes, &printPrefix) < 0) return;
        var text = Marshal.PtrToStringUTF8((nint)line) ?? string.Empty;
        // A line admitted after a run of suppression carries the count of repeats dropped before
        // it.
        if (suppressed > 0) text = $"{text.TrimEnd()} ({suppressed} repeats suppressed)\n";
        Forward(level, text);
    }

    private static void Forward(int level, string text)
    {
        using (Sync.EnterScope())
        {
            foreach (var endpoint in SensitiveEndpoints) text = endpoint.Redact(text);
            if (_capturing)
            {
                // Captured lines stop here and do not reach the sink.
                StoredLogs.Append(text);
                return;
            }
        }

        // The sink runs outside Sync, so a slow sink does not hold up other threads' logging or
        // capture.
        DiagnosticLogSink?.Invoke((FfmpegLogLevelEnum)level, text);
    }

    private sealed class SensitiveEndpoint(string? streamUrl, string? publicEndpoint, string? streamKey) : IDisposable
    {
        internal string Redact(string text)
        {
            // The URL is replaced before the key, so a key inside the URL disappears along with
            // it; a bare key is then masked on its own.
            if (!string.IsNullOrEmpty(streamUrl)) text = text.Replace(streamUrl, publicEndpoint ?? "***", StringComparison.Ordinal);
            if (!string.IsNullOrEmpty(streamKey)) text = text.Replace(streamKey, "***", StringComparison.Ordinal);
            return text;
        }

        public void Dispose()
        {
            // Removes by reference; disposing twice just finds nothing to remove.
            using (Sync.EnterScope()) SensitiveEndpoints.Remove(this);
        }
    }
}
