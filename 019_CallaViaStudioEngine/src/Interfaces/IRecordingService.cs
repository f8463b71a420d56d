using System.Threading;
using System.Threading.Tasks;

namespace CallaVia.Studio.Engine.Interfaces;

/// <summary>
/// Primary and indexed dynamic outputs coexist. Primary start and stop calls take no id, while
/// dynamic calls must use the positive id returned by their own start method. Stopping one output
/// leaves every other output running. The IsPrimaryRecording, IsPrimaryStreaming and
/// StopPrimaryStreamingAsync defaults only forward to IsRecording, IsStreaming and
/// StopStreamingAsync, so an implementation overriding those changes what these return. Disposal is
/// asynchronous and should be awaited.
/// </summary>
public interface IRecordingService : IAsyncDisposable
{
    /// <summary>True when at least one independent primary recorder pipeline is running.</summary>
    bool IsRecording { get; }

    /// <summary>Source type of the active recording.</summary>
    RecordingSource ActiveSource { get; }

    /// <summary>True while a start/stop transition is in flight (UI should disable buttons).</summary>
    bool IsChangingState { get; }

    /// <summary>Start a primary local recording pipeline.</summary>
    Task StartRecordingAsync();

    /// <summary>Stop the primary recording cleanly.</summary>
    Task StopRecordingAsync();

    /// <summary>
    /// Start an indexed dynamic recording pipeline using the supplied effective settings.
    /// The returned positive id is retained by the caller for exactly that output.
    /// </summary>
    Task<int> StartRecordingOutputAsync(RecorderSettings settings, string outputDirectory, string fileBaseName, CancellationToken cancellationToken = default);

    /// <summary>Stop exactly one dynamic recording OutputSession and finalize its media.</summary>
    Task StopRecordingOutputAsync(int outputId);

    /// <summary>True when exactly the supplied dynamic recording output is active.</summary>
    bool IsRecordingOutputActive(int outputId);

    /// <summary>True when at least one independent primary streaming pipeline is running.</summary>
    bool IsStreaming { get; }

    /// <summary>Start a primary RTMP live streaming pipeline.</summary>
    Task StartStreamingAsync();

    /// <summary>Stop the primary RTMP streaming pipeline cleanly.</summary>
    Task StopStreamingAsync();

    /// <summary>Start an indexed dynamic streaming pipeline without replacing another output.</summary>
    Task<int> StartStreamingOutputAsync(StreamingSettings settings);

    /// <summary>Stop exactly one dynamic streaming OutputSession.</summary>
    Task StopStreamingOutputAsync(int outputId);

    /// <summary>True when exactly the supplied dynamic streaming output is active.</summary>
    bool IsStreamingOutputActive(int outputId);

    /// <summary>Fired after any Primary or indexed dynamic recording/streaming OutputSession changes.</summary>
    event Action? OutputSessionsChanged;

    /// <summary>Emitted when recording state transitions.</summary>
    event Action<RecordingStatus> StatusChanged;

    /// <summary>Emitted periodically while recording is active.</summary>
    event Action<RecordingProgress> ProgressUpdated;

    /// <summary>Emitted when recording completes with the final file path.</summary>
    event Action<string> RecordingCompleted;

    /// <summary>Emitted when recording fails.</summary>
    event Action<Exception> RecordingError;

    /// <summary>Emitted with the current recording audio level.</summary>
    event Action<double> AudioLevelUpdated;

    /// <summary>Compatibility accessor for code that needs the Primary recording/stream discriminator.</summary>
    bool IsPrimaryRecording => IsRecording;

    /// <summary>Compatibility accessor for code that needs the Primary recording/stream discriminator.</summary>
    bool IsPrimaryStreaming => IsStreaming;

    /// <summary>Stops the primary streaming pipeline.</summary>
    Task StopPrimaryStreamingAsync() => StopStreamingAsync();

    Task SetVisualTargetAsync();

    /// <summary>Emitted when RTMP streaming state changes. true = connected/streaming, false = stopped.</summary>
    event Action<bool> StreamingStateChanged;

    /// <summary>Emitted when RTMP streaming fails.</summary>
    event Action<Exception> StreamingError;
}
