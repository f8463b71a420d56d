/*
 * Holds the state that the other parts of the partial recording service share: the view models and
 * services it is given, separate output coordinators for mini and agent recordings, the session
 * list with its owner map, and the current recorder with its subtitle hooks. Two static helpers
 * write post-stop steps to the diagnostics log and delete files, logging a failed deletion instead
 * of throwing.
 */
using CallaVia.Studio.Engine;
using CallaVia.Studio.Engine.Interfaces;
using CallaVia.Studio.Engine.Output;
using CallaVia.Studio.Services.Notifications;
using CallaVia.Studio.Services.ProjectSync.Workspace;
using CallaVia.Studio.Services.Recording;
using CallaVia.Studio.ViewModels;

namespace CallaVia.Studio.Services;

public sealed partial class RecordingService
{
    internal static readonly TimeSpan StopObservationTimeout;

    private readonly RecordingStatusViewModel _recordingStatus;
    private readonly StreamingStatusViewModel _streamingStatus;
    private readonly AppSettings _appSettings;
    private readonly MediaCaptureServiceProvider _captureProvider;
    private readonly RecordSettingsViewModel _recordSettings;
    private readonly StreamingSettingsViewModel _streamingSettings;
    private readonly VirtualCameraViewModel _virtualCamera;
    private readonly NdiOutputViewModel _ndiOutput;
    private readonly IMediaRemuxService? _remuxService;
    private readonly CallaVia.Studio.Subtitles.SubtitleOverlayService? _subtitleOverlay;
    private readonly ProjectLiveOutputActivityGate? _projectLiveOutputs;
    private readonly IRecordingVolumeSpaceReader _volumeSpace;
    private readonly INotificationService? _notifications;
    private readonly RecordedTakeOrigins? _takeOrigins;
    private readonly Func<int?>? _localStreamingPublishPort;
    private readonly OutputStartTerminalLatch _outputStartTerminalLatch;
    private readonly RecordingCompletionPublisher _recordingCompletionPublisher;
    /// <summary>
    /// Both coordinators have the same type, so mini and agent outputs are kept apart only by which
    /// field a caller uses.
    /// </summary>
    private readonly RecordingServiceOutputCoordinator _miniRecordingOutputs;
    private readonly RecordingServiceOutputCoordinator _agentRecordingOutputs;
    private readonly RecordingDiskSpaceGuard _diskSpaceGuard;

    private readonly Lock _sessionsLock = new();
    private readonly List<OutputSession> _sessions = [];
    private readonly Dictionary<OutputSession, RecorderSessionOwner> _sessionRecorderOwners = [];
    private int _nextSessionId;
    private readonly ObserverEventDispatcher _observerEvents = new(nameof(RecordingService));
    private readonly GenerationSubscription<MediaCaptureService> _recorderEvents = new();
    private readonly OutputStartCancellationRegistry<OutputSessionKind> _provisionalStarts = new();
    private readonly RecordingStopSingleFlight _recordingStopSingleFlight = new();
    // Only one post-stop remux runs at a time outside a stop flight.
    private readonly SemaphoreSlim _remuxSemaphore = new(1, 1);

    private MediaCaptureService? _recorder;
    private int _isChangingState;
    private int _isStartingStreaming;
    private int _remuxSessionId;

    private Action<Domain.Subtitles.SubtitleSegment>? _subtitleCueHandler;
    private ISubtitleStreamCapable? _embeddedSubtitleSink;
    private string? _subtitleSrtSidecarPath;

    // Post-stop work (remux) can outlive the window; its steps go to the diagnostics log.
    private static void AppendShutdownDiagnostic(string message) =>
        Engine.Diagnostics.DiagnosticsLogger.Log(nameof(RecordingService), message);

    private static void TryDeleteFile(string path)
    {
        // File.Delete does nothing when the file does not exist, so a missing file is not an
        // error. A missing directory raises DirectoryNotFoundException, an IOException, and is
        // logged.
        try { File.Delete(path); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Only IOException and UnauthorizedAccessException are caught. Any other exception,
            // such as an argument error from a malformed path, still reaches the caller.
            Engine.Diagnostics.DiagnosticsLogger.Warn(nameof(RecordingService), $"Could not delete '{path}': {exception.Message}");
        }
    }

    private sealed partial class RecorderEventSubscription
    {
        /// <summary>
        /// The subscription keeps the recorder and one delegate for each event kind. The two error
        /// delegates take an int with the exception, where the other delegates take only the
        /// event's value.
        /// </summary>
        private readonly MediaCaptureService _recorder;
        private readonly Action<RecordingStatus> _status;
        private readonly Action<RecordingProgress> _progress;
        private readonly Action<RecordingOutputCompletion> _completed;
        private readonly Action<double> _audioLevel;
        private readonly Action<int, Exception> _recordingError;
        private readonly Action<int, Exception> _streamingError;
        private int _disposed;
    }
}
