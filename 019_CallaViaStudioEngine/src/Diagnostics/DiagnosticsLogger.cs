/*
 * Two crash and logging paths share this file. The crash writer turns one exception chain into a
 * bounded JSON snapshot and writes it straight to a new, uniquely named file, reporting the
 * outcome as a result code instead of throwing. DiagnosticsLogger owns one process-wide Serilog
 * logger. Initialize, under LifecycleGate, builds the file, runtime-event and optional Seq sinks,
 * proves the file opened, then publishes the logger and routes FFmpeg diagnostics to it; Shutdown
 * undoes this under the same gate. The logging helpers read the published logger once per call and
 * do nothing while it is null, so they may run before Initialize or after Shutdown.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using Serilog.Formatting;
using Serilog.Parsing;
using CallaVia.Studio.Shared;

namespace CallaVia.Studio.Engine.Diagnostics;

/// <summary>
/// Outcome of one crash-report attempt. DiagnosticCode is report_published on success, otherwise
/// report_directory_create_failed, report_write_failed or report_snapshot_failed; ReportPath is set
/// only on success and FailureHResult only on failure, taken from the exception that stopped the
/// attempt.
/// </summary>
internal sealed record EmergencyCrashReportResult(
    bool IsSuccess,
    string DiagnosticCode,
    string? ReportPath = null,
    int? FailureHResult = null);

/// <summary>
/// Publishes one immutable pre-exit crash snapshot. Failure is deliberately
/// outside normal logging: when the managed engine is compromised we must not
/// trust Serilog, sinks, a background queue, or the original runtime thread.
/// </summary>
internal static class EmergencyCrashReportWriter
{
    /// <summary>
    /// Written into every report so readers can tell the JSON layout apart.
    /// </summary>
    private const int CurrentSchemaVersion = 1;
    /// <summary>
    /// These caps count UTF-16 characters, not bytes; a longer value keeps its first N characters
    /// and its matching Truncated flag is set.
    /// </summary>
    private const int MaximumMessageLength = 4096;
    private const int MaximumStackTraceLength = 32 * 1024;
    private const int MaximumTypeLength = 1024;
    private const int MaximumSourceLength = 512;
    /// <summary>
    /// Snapshots are taken at depths 0 through 8, so at most nine exceptions of a chain are
    /// recorded; see CreateSnapshot.
    /// </summary>
    private const int MaximumInnerDepth = 8;
    /// <summary>
    /// CamelCase naming makes SchemaVersion appear as schemaVersion in the JSON, and compact output
    /// keeps the report small.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions JsonOptions = new()
    {
        PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase,
        WriteIndented = false
    };

    /// <summary>
    /// Never throws: argument, directory, serialization and write failures each map to a failed
    /// result. Serialization finishes in memory before the file is opened, so a snapshot failure
    /// leaves no partial file behind.
    /// </summary>
    public static EmergencyCrashReportResult TryWrite(
        string reportDirectoryPath,
        ManagedCrashKind kind,
        Exception exception,
        bool isTerminating)
    {
        try
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(reportDirectoryPath);
            ArgumentNullException.ThrowIfNull(exception);

            // A relative directory resolves against the current working directory; exceptions from
            // path resolution fall to the outer catch and give report_snapshot_failed.
            string reportDirectory = Path.GetFullPath(reportDirectoryPath);
            try
            {
                // CreateDirectory succeeds when the directory already exists; only IO and access
                // errors map to report_directory_create_failed, and any other exception reaches
                // the outer catch.
                Directory.CreateDirectory(reportDirectory);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return new EmergencyCrashReportResult(
                    false,
                    "report_directory_create_failed",
                    null,
                    ex.HResult);
            }

            // The name joins a UTC timestamp with seven fractional-second digits, the process id
            // and a fresh GUID, so two reports from one process in the same tick still get
            // different names. This GUID is independent of ReportId inside the file.
            string reportPath = Path.Combine(
                reportDirectory,
                $"crash_{DateTimeOffset.UtcNow:yyyyMMddTHHmmssfffffffZ}_{Environment.ProcessId}_{Guid.NewGuid():N}.json");
            // Timestamp and GUID are taken again here, so TimestampUtc and ReportId can differ
            // from the values in the file name. CreateSnapshot starts at depth 0 and recurses
            // through inner exceptions.
            byte[] bytes = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(
                new EmergencyCrashReport
                {
                    SchemaVersion = CurrentSchemaVersion,
                    ReportId = Guid.NewGuid(),
                    TimestampUtc = DateTimeOffset.UtcNow,
                    ProcessId = Environment.ProcessId,
                    ManagedThreadId = Environment.CurrentManagedThreadId,
                    Kind = kind.ToString(),
                    IsTerminating = isTerminating,
                    Exception = CreateSnapshot(exception, 0)
                },
                JsonOptions);

            try
            {
                // CreateNew fails rather than overwrite an existing name, which lands in the
                // write-failure branch. WriteThrough together with Flush(flushToDisk: true) asks
                // the OS to put the bytes on disk before returning, since the process may end
                // right after.
                using var stream = new FileStream(
                    reportPath,
                    FileMode.CreateNew,
                    FileAccess.Write,
                    FileShare.Read,
                    MaximumMessageLength,
                    FileOptions.WriteThrough);
                stream.Write(bytes);
                stream.Flush(flushToDisk: true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return new EmergencyCrashReportResult(
                    false,
                    "report_write_failed",
                    null,
                    ex.HResult);
            }

            return new EmergencyCrashReportResult(true, "report_published", reportPath, null);
        }
        catch (Exception ex)
        {
            // This is a terminal boundary. Rethrowing would serve no recovery
            // purpose and could replace the host's crash classification.
            return new EmergencyCrashReportResult(
                false,
                "report_snapshot_failed",
                null,
                ex.HResult);
        }
    }

    /// <summary>
    /// Each exception property is read through a guard because an exception type can throw from its
    /// own getters. For a chain of twelve exceptions, depths 0 to 8 follow InnerException; the
    /// depth-8 snapshot gets Inner null and InnerTruncated true because a further inner exists,
    /// giving nine snapshots.
    /// </summary>
    private static EmergencyExceptionSnapshot CreateSnapshot(Exception exception, int depth)
    {
        (string? message, bool messageTruncated) =
            Truncate(SafeRead(() => exception.Message), MaximumMessageLength)!;
        (string? stackTrace, bool stackTraceTruncated) =
            TruncateNullable(SafeReadNullable(() => exception.StackTrace), MaximumStackTraceLength);
        (string? source, bool sourceTruncated) =
            TruncateNullable(SafeReadNullable(() => exception.Source), MaximumSourceLength);
        (string type, bool typeTruncated) =
            Truncate(SafeRead(() => exception.GetType().FullName ?? exception.GetType().Name), MaximumTypeLength);
        // Below the limit the inner exception is read and snapshotted. At the limit it is read
        // only to decide InnerTruncated. An inner that throws on read counts as absent.
        Exception? inner = depth < MaximumInnerDepth
            ? SafeReadException(() => exception.InnerException)
            : null;
        bool innerTruncated = depth >= MaximumInnerDepth &&
            SafeReadException(() => exception.InnerException) is not null;
        return new EmergencyExceptionSnapshot
        {
            Type = type,
            TypeTruncated = typeTruncated,
            Message = message!,
            MessageTruncated = messageTruncated,
            StackTrace = stackTrace,
            StackTraceTruncated = stackTraceTruncated,
            Source = source,
            SourceTruncated = sourceTruncated,
            HResult = exception.HResult,
            InnerTruncated = innerTruncated,
            Inner = inner is null ? null : CreateSnapshot(inner, depth + 1)
        };
    }


    /// <summary>
    /// A null result becomes empty, and a throwing getter yields a marker such as
    /// &lt;unavailable:InvalidOperationException&gt; instead of propagating.
    /// </summary>
    private static string SafeRead(Func<string> read)
    {
        try { return read() ?? string.Empty; }
        catch (Exception ex) { return $"<unavailable:{ex.GetType().Name}>"; }
    }

    /// <summary>
    /// Unlike SafeRead, null is kept, so an absent stack trace or source stays null in the JSON.
    /// </summary>
    private static string? SafeReadNullable(Func<string?> read)
    {
        try { return read(); }
        catch (Exception ex) { return $"<unavailable:{ex.GetType().Name}>"; }
    }

    /// <summary>
    /// Any failure while reading the inner exception ends the chain instead of recording a marker.
    /// </summary>
    private static Exception? SafeReadException(Func<Exception?> read)
    {
        try { return read(); }
        catch { return null; }
    }

    /// <summary>
    /// Example: a 5000-character message with limit 4096 returns its first 4096 characters and
    /// true; a 4096-character one comes back unchanged with false.
    /// </summary>
    private static (string Value, bool Truncated) Truncate(string? value, int maximumLength)
    {
        if (value.Length <= maximumLength) return (value, false);
        return (value[..maximumLength], true);
    }

    /// <summary>
    /// Null passes through with Truncated false, so StackTrace and Source can stay absent.
    /// </summary>
    private static (string? Value, bool Truncated) TruncateNullable(string? value, int maximumLength)
    {
        if (value is null) return (null, false);
        (string truncatedValue, bool truncated) = Truncate(value, maximumLength);
        return (truncatedValue, truncated);
    }

    /// <summary>
    /// Serialized shape of one report; init-only properties keep the snapshot fixed once
    /// constructed.
    /// </summary>
    private sealed class EmergencyCrashReport
    {
        public int SchemaVersion { get; init; }
        public Guid ReportId { get; init; }
        public DateTimeOffset TimestampUtc { get; init; }
        public int ProcessId { get; init; }
        public int ManagedThreadId { get; init; }
        public string Kind { get; init; } = string.Empty;
        public bool IsTerminating { get; init; }
        public EmergencyExceptionSnapshot Exception { get; init; } = new();
    }

    /// <summary>
    /// One level of the exception chain: Inner nests the next level, and each text field carries a
    /// flag telling whether it was cut.
    /// </summary>
    private sealed class EmergencyExceptionSnapshot
    {
        public string Type { get; init; } = string.Empty;
        public bool TypeTruncated { get; init; }
        public string Message { get; init; } = string.Empty;
        public bool MessageTruncated { get; init; }
        public string? StackTrace { get; init; }
        public bool StackTraceTruncated { get; init; }
        public string? Source { get; init; }
        public bool SourceTruncated { get; init; }
        public int HResult { get; init; }
        public bool InnerTruncated { get; init; }
        public EmergencyExceptionSnapshot? Inner { get; init; }
    }
}

/// <summary>
/// Static facade over one Serilog logger per initialization; every field below is shared by all
/// threads.
/// </summary>
public static class DiagnosticsLogger
{
    /// <summary>
    /// Taken only by Initialize and Shutdown; the logging helpers read _logger without it.
    /// </summary>
    private static readonly System.Threading.Lock LifecycleGate = new();

    // Logger and its file hooks must change together. This lock intentionally
    // only wraps bounded setup/flush/dispose work, never copy, hash, JSON, or
    // an MCP response serialization.
    private static ILogger? _logger;
    /// <summary>
    /// Managed log-directory session created by Initialize; null when an explicit log path is used,
    /// and disposed by Shutdown after the logger.
    /// </summary>
    private static RuntimeLogFileSession? _fileSession;
    /// <summary>
    /// Published with volatile writes. After Shutdown or at the start of a new Initialize it keeps
    /// its archive root, but Current becomes null.
    /// </summary>
    private static RuntimeLogArchiveBinding? _archiveBinding;
    /// <summary>
    /// Gathers Warning-and-above events for the runtime diagnostics page that
    /// GetPublishedRuntimeEvents reads.
    /// </summary>
    private static readonly RuntimeDiagnosticLogSource RuntimeEvents = new();
    /// <summary>
    /// The opt-in is parsed once from CALLAVIA_MCP_PRIVATE_LOG_TEXT when the type initializes;
    /// changing the variable later has no effect in this process.
    /// </summary>
    private static readonly RuntimeRenderedLogSource RuntimeText =
        new(RuntimeRenderedLogSource.ParseProcessOptIn(
            Environment.GetEnvironmentVariable("CALLAVIA_MCP_PRIVATE_LOG_TEXT")));
    internal static RuntimeRenderedLogSource RenderedRuntimeLogText => RuntimeText
        ;
    internal static RuntimeLogArchiveBinding? ArchiveBinding =>
        System.Threading.Volatile.Read(in _archiveBinding);
    /// <summary>
    /// Comes from RuntimeEvents.BeginInitialization and is passed to every sink, formatter and
    /// lifecycle call of that round, so RuntimeEvents and RuntimeText can tell one initialization
    /// from the next.
    /// </summary>
    private static Guid _loggerEpoch;
    /// <summary>
    /// Clock state for ElapsedMs: start ticks, the value frozen at Shutdown, and a 0/1 running
    /// flag, all accessed through volatile or interlocked operations.
    /// </summary>
    private static long _startedTimestamp;
    private static long _elapsedAtShutdownMs;
    private static int _clockRunning;
    /// <summary>
    /// 0/1 flag, set before setup so a repeated Initialize returns early, and cleared on failure or
    /// Shutdown so a later Initialize can run again.
    /// </summary>
    private static int _initialized;
    /// <summary>
    /// Held in one field so the same delegate object is installed and later passed to
    /// TryRemoveDiagnosticLogSink; a fresh conversion of LogFfmpegDiagnostic would create a
    /// different delegate object.
    /// </summary>
    private static readonly Action<FfmpegLogLevelEnum, string> OwnedFfmpegSink = LogFfmpegDiagnostic;

    /// <summary>
    /// Lets Initialize confirm that the file sink really opened its file; the stream is returned
    /// unwrapped, so writing is unaffected.
    /// </summary>
    private sealed class FileReadinessHooks : Serilog.Sinks.File.FileLifecycleHooks
    {
        private int _opened;

        internal bool Opened => Volatile.Read(in _opened) != 0;

        public override Stream OnFileOpened(
            string path,
            Stream underlyingStream,
            System.Text.Encoding encoding)
        {
            _ = path;
            _ = encoding;
            // This volatile write pairs with the volatile read in Opened, which Initialize checks
            // on its own thread.
            Volatile.Write(ref _opened, 1);
            return underlyingStream;
        }
    }

    public static void Initialize(
        string? seqUrl = null,
        string? seqApiKey = null,
        string? logPath = null,
        string? logDirectory = null)
    {
        using var _ = LifecycleGate.EnterScope();
        if (Volatile.Read(ref _initialized) != 0) return;
        Volatile.Write(ref _initialized, 1);
        // A new epoch starts before anything else so that failures of this round are recorded
        // against it.
        _loggerEpoch = RuntimeEvents.BeginInitialization();
        RuntimeText.BeginInitialization(_loggerEpoch);
        // A binding from an earlier session keeps its archive root but loses its current session,
        // so readers see no stale owner during setup.
        if (_archiveBinding is { } priorArchiveBinding)
        {
            Volatile.Write(ref _archiveBinding, priorArchiveBinding with { Current = null });
        }
        Volatile.Write(ref _elapsedAtShutdownMs, 0L);
        RuntimeLogFileSession? createdFileSession = null;
        ILogger? logger = null;
        try
        {
            // Exactly one mode applies: an explicit file, or a managed session under logDirectory
            // (or the default folder when both are null). Supplying both throws into the catch
            // below and leaves logging uninitialized.
            if (logPath is not null && logDirectory is not null)
            {
                throw new ArgumentException("Choose a log file or a managed log directory.");
            }
            bool managedSession = logPath is null;
            if (managedSession)
            {
                string directory = logDirectory ?? DefaultLogsDirectory();
                // Managed mode writes under a managed subfolder and takes its file name from the
                // session.
                createdFileSession = RuntimeLogFileSession.Create(
                    Path.Combine(directory, "managed"));
                logPath = createdFileSession.LogPath;
            }
            else
            {
                // A bare file name has no directory part; the file then lands in the current
                // directory and nothing is created.
                string? directory = Path.GetDirectoryName(logPath);
                if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
            }
            (string Url, string? ApiKey)? seq = ResolveSeqConfiguration(
                seqUrl,
                seqApiKey,
                Core.DevelopmentEnvironment.GetVariable("CALLAVIA_SEQ_URL"),
                Core.DevelopmentEnvironment.GetVariable("CALLAVIA_SEQ_APIKEY"),
                IsEnvTruthy("CALLAVIA_DISABLE_SEQ"));

            // New hooks per attempt, so Opened reflects only this logger's file.
            var readinessHooks = new FileReadinessHooks();
            var configuration = CreateConfiguration(
                logPath,
                RuntimeEvents.CreateSink(_loggerEpoch),
                managedSession,
                readinessHooks,
                RuntimeText,
                _loggerEpoch);
            // Tracks whether Seq really joined the pipeline. It is cleared below if adding the
            // sink throws, and it is used only for the startup message.
            bool seqEnabled = seq.HasValue;
            if (seq is { } sequenceEndpoint)
            {
                try
                {
                    configuration = configuration.WriteTo.Seq(
                        serverUrl: sequenceEndpoint.Url,
                        restrictedToMinimumLevel: LogEventLevel.Information,
                        batchPostingLimit: 1000,
                        period: TimeSpan.FromMilliseconds(500),
                        apiKey: sequenceEndpoint.ApiKey,
                        queueSizeLimit: 100_000);
                }
                catch (Exception)
                {
                    // Development telemetry remains best-effort. A DLL
                    // compatibility fault must not disable the already-prepared
                    // local session, runtime sink, rendered text, or its owned
                    // FFmpeg diagnostic channel.
                    seqEnabled = false;
                    RuntimeEvents.ReportProducerFailure(
                        RuntimeDiagnosticLogFailure.ProducerFailed);
                    System.Diagnostics.Trace.TraceError(
                        "DiagnosticsLogger Seq configuration failed; local logging remains enabled.");
                }
            }
            // This Warning passes the file sink's Warning floor, so the file sink has a record to
            // write. If the readiness hook still has seen no file open, setup is treated as an IO
            // failure and the catch undoes it.
            logger = configuration.CreateLogger();
            logger.Warning("[{Component}] {Message}", "Logger", "Local log channel initialization.");
            if (!readinessHooks.Opened)
            {
                throw new IOException("Local log channel initialization failed.");
            }
            // File session, archive binding and clock are set before the logger is published. The
            // FFmpeg sink is installed only after the logger is visible, so forwarded FFmpeg
            // messages have a target.
            _fileSession = createdFileSession;
            if (createdFileSession is not null)
            {
                Volatile.Write(ref _archiveBinding, new RuntimeLogArchiveBinding(
                    createdFileSession.ArchiveRootPath,
                    createdFileSession));
            }
            Volatile.Write(ref _startedTimestamp, Stopwatch.GetTimestamp());
            Volatile.Write(ref _elapsedAtShutdownMs, 0L);
            Volatile.Write(ref _clockRunning, 1);
            Volatile.Write(ref _logger, logger);
            FFmpegInit.DiagnosticLogSink = OwnedFfmpegSink;
            RuntimeEvents.CompleteInitialization(
                _loggerEpoch,
                createdFileSession?.RetentionIncomplete == true,
                createdFileSession?.PreservedEntries ?? 0);
            RuntimeText.CompleteInitialization(_loggerEpoch);
            // This Information line is below the file and runtime sink floors, so it reaches only
            // Seq, and only when Seq is enabled.
            logger.Information("DiagnosticsLogger started. Seq={SeqUrl}, File={LogPath}",
                seqEnabled ? seq!.Value.Url : "(disabled)", logPath);
        }
        catch (Exception ex)
        {
            // Partial observations are not local records. Startup failure must
            // not publish an attachable/root archive index: clear any prepared
            // owner, flush only a logger already published to current, invalidate
            // the runtime source, and leave future logging calls as safe no-ops
            // instead of a mixed-logger partial initialization.
            Interlocked.Exchange(ref _logger, null);
            FFmpegInit.TryRemoveDiagnosticLogSink(OwnedFfmpegSink);
            _fileSession = null;
            Volatile.Write(ref _clockRunning, 0);
            RuntimeText.FailInitialization(_loggerEpoch);
            // IO and access errors are classified as sink creation failures. Everything else,
            // including the both-paths argument error, counts as a producer failure.
            RuntimeEvents.FailInitialization(
                _loggerEpoch,
                ex is IOException or UnauthorizedAccessException
                    ? RuntimeDiagnosticLogFailure.SinkCreateFailed
                    : RuntimeDiagnosticLogFailure.ProducerFailed,
                ex);
            // Disposing the logger flushes and closes its file before the session is disposed, and
            // the finally disposes the session even if that throws. _initialized is cleared last
            // so a retry can start.
            try
            {
                (logger as IDisposable)?.Dispose();
            }
            catch (Exception)
            {
                RuntimeEvents.ReportProducerFailure(RuntimeDiagnosticLogFailure.ProducerFailed);
            }
            finally
            {
                try { createdFileSession?.Dispose(); }
                catch (Exception)
                {
                    RuntimeEvents.ReportProducerFailure(RuntimeDiagnosticLogFailure.ProducerFailed);
                }
                Volatile.Write(ref _initialized, 0);
            }
            System.Diagnostics.Trace.TraceError(
                "DiagnosticsLogger initialization failed; runtime metadata records the failure.");
        }
    }

    /// <summary>
    /// Disabled wins over any URL. Otherwise a non-blank explicit value beats the environment one,
    /// separately for URL and key. Example: explicit URL blank, environment URL set, explicit key
    /// null and environment key set gives the environment URL with the environment key. Without any
    /// URL, null is returned and the key is ignored.
    /// </summary>
    internal static (string Url, string? ApiKey)? ResolveSeqConfiguration(
        string? explicitUrl,
        string? explicitApiKey,
        string? environmentUrl,
        string? environmentApiKey,
        bool disabled)
    {
        if (disabled)
        {
            return null;
        }

        string? url = FirstNonBlank(explicitUrl, environmentUrl);
        return url is null
            ? null
            : (url, FirstNonBlank(explicitApiKey, environmentApiKey));
    }

    /// <summary>
    /// Levels per destination: the logger passes Information and above, the runtime sink and the
    /// file keep Warning and above, and Seq, added by Initialize, keeps Information. Debug calls
    /// such as Frame and Metric are therefore dropped at the logger.
    /// </summary>
    internal static LoggerConfiguration CreateConfiguration(
        string logPath,
        RuntimeDiagnosticLogSink? runtimeSink = null,
        bool managedSession = false,
        Serilog.Sinks.File.FileLifecycleHooks? fileHooks = null,
        RuntimeRenderedLogSource? renderedText = null,
        Guid loggerEpoch = default)
    {
        var configuration = new LoggerConfiguration()
            .MinimumLevel
            .Information()
            .Enrich.WithProperty("App", "CallaVia");
        if (runtimeSink is not null)
        {
            // Forward only the rare diagnosable floor. Forwarding every frame-rate
            // Information is a false authority input and makes the global MCP source
            // hop through mostly ignored high-rate entries.
            configuration = configuration.WriteTo.Sink(
                runtimeSink,
                restrictedToMinimumLevel: LogEventLevel.Warning);
        }
        // Buffered file output is flushed to disk every second. Files roll at 8 MiB with four
        // retained. A managed session also starts a new file each day, while an explicit path
        // never rolls by time.
        return configuration
            .WriteTo.File(
                new RuntimeLogEventFormatter(
                    "{Timestamp:HH:mm:ss.fff}|{Properties:j}|{Level:u3}|{Message:lj}{NewLine}{Exception}",
                    renderedText: renderedText,
                    loggerEpoch: loggerEpoch),
                logPath,
                LogEventLevel.Warning,
                buffered: true,
                rollOnFileSizeLimit: true,
                retainedFileCountLimit: 4,
                fileSizeLimitBytes: 8 * 1024 * 1024,
                flushToDiskInterval: TimeSpan.FromSeconds(1),
                rollingInterval: managedSession
                    ? Serilog.RollingInterval.Day
                    : Serilog.RollingInterval.Infinite,
                hooks: fileHooks);
    }

    /// <summary>
    /// Pass-through; paging, epoch matching and cancellation are handled by
    /// RuntimeEvents.TryCapturePage.
    /// </summary>
    internal static RuntimeDiagnosticLogPage GetPublishedRuntimeEvents(
        long afterSequence,
        int limit,
        string expectedEpoch,
        CancellationToken cancellationToken)
    {
        return RuntimeEvents.TryCapturePage(afterSequence, limit, expectedEpoch, cancellationToken);
    }

    /// <summary>
    /// Each helper reads _logger once into a local, so a Shutdown that nulls it between the check
    /// and the call cannot cause a null dereference. While it is null, the null-conditional call
    /// skips argument evaluation and does nothing.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    // Label hot data by the minimum Serilog level that makes the call a no-op.
    public static void Log(string component, string message) { var l = Volatile.Read(ref _logger); l?.Information("[{Component}] {Message}", component, message); }
    /// <summary>
    /// Frame and Metric log at Debug, below the Information minimum set in CreateConfiguration, so
    /// with that configuration Serilog discards them at its level check.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void Frame(string component, long frameNum, double ms) { var l = Volatile.Read(ref _logger); l?.Debug("[{Component}] Frame #{FrameNum}: {FrameMs:F2}ms", component, frameNum, ms); }
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void Frame(string component, long frameNum, double ms, int renderedItems, int totalItems) { var l = Volatile.Read(ref _logger); l?.Debug("[{Component}] Frame #{FrameNum}: {FrameMs:F2}ms, items={RenderedItems}/{TotalItems}", component, frameNum, ms, renderedItems, totalItems); }
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void Metric(string component, string name, double value) { var l = Volatile.Read(ref _logger); l?.Debug("[{Component}] {MetricName}={MetricValue:F2}", component, name, value); }
    /// <summary>
    /// Passing the exception lets the {Exception} token of the file template render its details,
    /// and ex.Message is also copied into the message text. While a logger is published, ex must
    /// not be null.
    /// </summary>
    public static void Error(string component, Exception ex) { var l = Volatile.Read(ref _logger); l?.Error(ex, "[{Component}] {ErrorMessage}", component, ex.Message); }
    public static void Error(string component, string message) { var l = Volatile.Read(ref _logger); l?.Error("[{Component}] {ErrorMessage}", component, message); }
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void Warn(string component, string message) { var l = Volatile.Read(ref _logger); l?.Warning("[{Component}] {Message}", component, message); }
    public static void Warning(string component, string message) => Warn(component, message);
    public static void Info(string component, string message) { var l = Volatile.Read(ref _logger); l?.Information("[{Component}] {Message}", component, message); }
    /// <summary>
    /// While running, this is ticks since start scaled to milliseconds and clamped at zero; for
    /// example, 25,000,000 ticks at a Frequency of 10,000,000 gives 2500. Once stopped, it is the
    /// value frozen by Shutdown, and before the first successful Initialize it is 0.
    /// </summary>
    public static long ElapsedMs => Volatile.Read(ref _clockRunning) != 0
        ? Math.Max(0, (long)((Stopwatch.GetTimestamp() - Interlocked.Read(ref _startedTimestamp)) * 1000.0 / Stopwatch.Frequency))
        : Interlocked.Read(ref _elapsedAtShutdownMs);

    /// <summary>
    /// Flushes and releases both Serilog and its retained file lock. Call this
    /// before an in-place upgrade replaces managed assemblies; a process exit
    /// would otherwise terminate the synchronous writer before deterministic
    /// resource release.
    /// </summary>
    public static void Shutdown()
    {
        // Works without a prior Initialize, since each step handles null state.
        using var _ = LifecycleGate.EnterScope();
        // The FFmpeg sink is removed and the logger withdrawn first, so forwarded and direct log
        // calls stop before anything is flushed or disposed.
        FFmpegInit.TryRemoveDiagnosticLogSink(OwnedFfmpegSink);
        ILogger? logger = Interlocked.Exchange(ref _logger, null);
        var session = _fileSession;
        _fileSession = null;
        if (_archiveBinding is { } archiveBinding)
        {
            Volatile.Write(ref _archiveBinding, archiveBinding with { Current = null });
        }
        // ElapsedMs must be read while the clock still counts as running; swapping these two
        // writes would freeze the previous shutdown value instead.
        Volatile.Write(ref _elapsedAtShutdownMs, ElapsedMs);
        Volatile.Write(ref _clockRunning, 0);
        RuntimeEvents.Shutdown(_loggerEpoch);
        RuntimeText.Shutdown(_loggerEpoch);
        // Logger disposal flushes the buffered file before the session that holds it is disposed.
        // _initialized is cleared in finally, so Initialize can run again even if disposal throws.
        try
        {
            (logger as IDisposable)?.Dispose();
        }
        catch (Exception)
        {
            RuntimeEvents.ReportProducerFailure(RuntimeDiagnosticLogFailure.ShutdownFailed);
            System.Diagnostics.Trace.TraceError(
                "DiagnosticsLogger shutdown failed while flushing local logs.");
        }
        finally
        {
            try { session?.Dispose(); }
            catch (Exception)
            {
                RuntimeEvents.ReportProducerFailure(RuntimeDiagnosticLogFailure.ShutdownFailed);
                System.Diagnostics.Trace.TraceError(
                    "DiagnosticsLogger shutdown failed while releasing the file session.");
            }
            Volatile.Write(ref _initialized, 0);
        }
    }

    /// <summary>
    /// The comparison relies on the enum's numeric order. Values at or below Error are logged as
    /// errors and those up to Warning as warnings; anything higher is dropped. TrimEnd strips
    /// trailing whitespace such as a final newline.
    /// </summary>
    private static void LogFfmpegDiagnostic(FfmpegLogLevelEnum level, string message)
    {
        if (level <= FfmpegLogLevelEnum.Error)
        {
            Error("FFmpeg", message.TrimEnd());
        }
        else if (level <= FfmpegLogLevelEnum.Warning)
        {
            Warn("FFmpeg", message.TrimEnd());
        }
    }

    /// <summary>
    /// Calls to this are omitted unless the DEBUG symbol is defined.
    /// </summary>
    [Conditional("DEBUG")] private static void Mirror(string line) => System.Diagnostics.Debug.WriteLine(line);

    /// <summary>
    /// Only 1, true or yes count, and the words are case-insensitive; unset, empty or any other
    /// value, such as 0 or on, gives false.
    /// </summary>
    private static bool IsEnvTruthy(string name)
    {
        var value = Core.DevelopmentEnvironment.GetVariable(name);
        return !string.IsNullOrEmpty(value)
            && (value == "1"
                || value.Equals("true", StringComparison.OrdinalIgnoreCase)
                || value.Equals("yes", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Whitespace-only values count as blank, so an explicit "  " falls through to the environment
    /// value.
    /// </summary>
    private static string? FirstNonBlank(string? explicitValue, string? envValue)
    {
        if (!string.IsNullOrWhiteSpace(explicitValue)) return explicitValue;
        if (!string.IsNullOrWhiteSpace(envValue)) return envValue;
        return null;
    }

    /// <summary>
    /// Resolves under the current user's local application data folder, so each user gets a
    /// separate log tree.
    /// </summary>
    private static string DefaultLogsDirectory() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "CallaVia", "Studio", "Logs");
}
