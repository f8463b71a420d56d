/*
 * Connects the capture engine's recorder callbacks to this service's public status, progress,
 * completion and error events, and drives primary recording start, the subtitle overlay, terminal
 * failure cleanup and shutdown. WireRecorderEvents wraps each callback with the generation it was
 * acquired for, so callbacks from a replaced recorder are dropped unless that generation is still
 * current or can still be retained. Terminal errors pass through RouteTerminalOutputFailure: only
 * the first claim on an output schedules cleanup and notifies subscribers. That cleanup runs on
 * the thread pool while holding a generation lease and a finalization scope. In this code,
 * _recordingStatus and _streamingStatus are changed only inside actions posted with DispatchUI.
 * Workspace close and DisposeAsync cancel and await pending starts before stopping outputs, so the
 * shared recorder is torn down only after its dependents.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Avalonia.Threading;
using CallaVia.Studio.Core;
using CallaVia.Studio.Engine;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Engine.Interfaces;
using CallaVia.Studio.Engine.Output;
using CallaVia.Studio.Engine.Subtitles;
using CallaVia.Studio.Services.Recording;
using CallaVia.Studio.Domain.Subtitles;
using CallaVia.Studio.Subtitles;
using Lock = System.Threading.Lock;

namespace CallaVia.Studio.Services;

/// <summary>
/// Recording service that integrates CallaVia.Studio.Engine.
/// Supports recording to file, RTMP streaming, and combined modes.
/// </summary>
public sealed partial class RecordingService
    : IRecordingService, IAsyncDisposable, IRecordingArtifactCompletionSource,
      IMiniRecordingServiceOutput, IAgentRecordingServiceOutput
{
    /// <summary>
    /// The type initializer assigns the stop observation timeout once, before any member of the
    /// type is used, so every instance shares the same 15 second limit.
    /// </summary>
    static RecordingService()
    {
        StopObservationTimeout = TimeSpan.FromSeconds(15);
    }

    /// <summary>
    /// Allocates a path for a caller-named output. A null, empty or whitespace base name falls back
    /// to "recording". Any other name must pass the single-file-name check before the allocator
    /// sees it, so a bad name throws and no path is reserved.
    /// </summary>
    private static string GenerateNamedOutputPath(
        string outputDirectory,
        string fileBaseName,
        RecorderSettings settings)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(outputDirectory);
        ArgumentNullException.ThrowIfNull(settings);

        // Only a blank name is replaced. A name such as " take" is kept as given and then rejected
        // by the check below because of its leading space.
        var baseName = string.IsNullOrWhiteSpace(fileBaseName)
            ? "recording"
            : fileBaseName;
        EnsureSingleOutputFileName(baseName);

        return new RecordingOutputPathAllocator()
            .AllocateNamed(outputDirectory, baseName, settings);
    }

    /// <summary>
    /// Rejects any base name that could escape the output directory or be altered by the file
    /// system. For example, "clips/take" fails because Path.GetFileName returns "take", which
    /// differs from the input. "take." fails on the trailing dot, "take 1" passes. Failures throw
    /// InvalidOperationException rather than an argument exception.
    /// </summary>
    private static void EnsureSingleOutputFileName(string fileBaseName)
    {
        var containsDirectoryOrQualifiedPath =
            Path.IsPathFullyQualified(fileBaseName) ||
            !string.Equals(Path.GetFileName(fileBaseName), fileBaseName, StringComparison.Ordinal);
        // Each condition is independent: rooted paths, embedded separators, the dot and double-dot
        // names, invalid filename characters, surrounding whitespace and a trailing space or dot
        // all lead to the same exception.
        if (containsDirectoryOrQualifiedPath || fileBaseName is "." or ".." ||
            fileBaseName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
            !string.Equals(fileBaseName.Trim(), fileBaseName, StringComparison.Ordinal) ||
            fileBaseName.EndsWith(' ') || fileBaseName.EndsWith('.'))
            throw new InvalidOperationException(
                $"Recording output base name '{fileBaseName}' must be a single file name " +
                "without a root, traversal, directory separators, or invalid filename characters.");
    }

    /// <summary>
    /// Starts the primary full-screen recording. It returns without doing anything when no recorder
    /// configuration is set. Otherwise it builds engine settings, allocates the output path, and
    /// runs the engine start on the thread pool. It then publishes Recording status and starts the
    /// subtitle overlay. Cancellation resets status to idle and rethrows. Any other failure rolls
    /// back an output the engine had already started, records the failure and rethrows.
    /// </summary>
    private async Task StartCallaViaRecording(CancellationToken cancellationToken)
    {
        var recorderConfig = _recordSettings.RecorderConfiguration;
        if (recorderConfig is null)
            return;

        var settings = recorderConfig.ToRecorderSettings();
        // The remux check runs before any directory is resolved or path allocated, so a rejection
        // here leaves nothing on disk and no engine work started.
        EnsurePostRecordingRemuxAvailable(settings, _remuxService is not null);
        var subtitleSettings = _appSettings.SubtitleSettings;
        if (subtitleSettings.RecordSubtitleTrack)
        {
            settings.EnableSubtitleStream = true;
            // The embedded subtitle stream carries an ISO 639-2 three-letter language code, mapped
            // from the app's subtitle language setting.
            settings.SubtitleLanguage =
                LanguageCodeMapper.ToIso639_2(subtitleSettings.Language);
            settings.SubtitleTitle = "Live captions";
        }

        // The take origin is captured once. It is used both to resolve the output directory and,
        // on rollback, to end the take for the same path. It is null when no take-origin tracker
        // exists.
        var takeOrigin = _takeOrigins?.Capture();
        var outputDirectory = _recordSettings.ResolveOutputDirectory(
            recorderConfig.OutputDirectory, takeOrigin, true);
        var outputPath = GenerateOutputPath(outputDirectory, settings);
        var outcome = default(RecordingStartOutcome);
        try
        {
            // Declaring outcome outside the try lets the catch inspect what the engine start
            // produced. If Task.Run itself throws or is canceled, outcome stays default, and the
            // rollback condition below is false.
            outcome = await Task.Run(() => StartCallaViaRecordingCoreAsync(
                    settings, recorderConfig, outputPath, "Primary recording", cancellationToken,
                    RecordingOutputAudience.Primary, takeOrigin), cancellationToken)
                .ConfigureAwait(false);
            // Rethrowing through ExceptionDispatchInfo keeps the engine's original stack trace.
            // Because Failure is set, the catch below skips rollback and uses
            // TerminalFailureAlreadyRouted to decide whether to raise RecordingError again.
            if (outcome.Failure is not null)
                ExceptionDispatchInfo.Capture(outcome.Failure).Throw();

            DispatchUI(() =>
            {
                _recordingStatus.Reset();
                _recordingStatus.RecordingSource = RecordingSource.FullScreen;
                _recordingStatus.Status = RecordingStatus.Recording;
            });
            // Observers are notified from the current thread, independently of the UI status
            // update queued just above.
            _observerEvents.Post(StatusChanged, RecordingStatus.Recording, "recording status");
            // The timestamp is taken only after the engine start has returned. It becomes the time
            // origin the overlay uses for its cues.
            var recordingStart = Stopwatch.GetTimestamp();
            StartSubtitleOverlay(outputPath, recordingStart);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // This branch handles only cancellation of this call's own token. An
            // OperationCanceledException from another source falls through to the general catch
            // and is treated as a failure.
            DispatchUI(() =>
            {
                _recordingStatus.Reset();
                _observerEvents.Post(StatusChanged, RecordingStatus.Idle, "recording status");
            });
            throw;
        }
        catch (Exception ex)
        {
            // Rollback applies only when the engine start itself succeeded, meaning no Failure was
            // set and an engine id and recorder were returned, and something after it threw. The
            // take is ended only when the rollback reports success.
            if (outcome.Failure is null && outcome.EngineId > 0 &&
                outcome.Recorder is not null)
            {
                if (await RollbackStartedRecordingOutputAsync(
                        outcome.RecorderGeneration, outcome.Recorder, outcome.EngineId, ex)
                    .ConfigureAwait(false))
                {
                    _takeOrigins?.EndRecording(outputPath);
                }
            }
            // RecordingError is skipped when the engine start already routed its terminal failure,
            // so subscribers are not told about the same failure twice.
            DispatchUI(() =>
            {
                _recordingStatus.SetFailure(ex);
                _observerEvents.Post(StatusChanged, RecordingStatus.Idle, "recording status");
                if (!outcome.TerminalFailureAlreadyRouted)
                    RecordingError?.Invoke(ex);
            });
            throw;
        }
    }

    /// <summary>
    /// Starts live subtitles for a recording that has just begun. Nothing happens when there is no
    /// overlay or no subtitle feature is active. The overlay start is not awaited, so its failures
    /// do not reach the caller.
    /// </summary>
    private void StartSubtitleOverlay(string outputPath, long recordingStartTicks)
    {
        if (_subtitleOverlay is null) return;
        var s = _appSettings.SubtitleSettings;
        if (!s.AnyActive) return;

        // Fire-and-forget Start.
        _ = _subtitleOverlay.StartAsync(
            SubtitleOverlayService.SubtitleOwner.Recording, recordingStartTicks);

        // Sidecar path reserved for the save step.
        _subtitleSrtSidecarPath = s.RecordSubtitleTrack
            ? Path.ChangeExtension(outputPath, ".srt")
            : null;

        // Forward overlay-produced cues into the recorder's subtitle stream.
        // Capture the sink reference NOW (once) so cue forwarding works
        // independently of _recorder still being set at stop time.
        var sink = _recorder?.GetSubtitleSink();
        _embeddedSubtitleSink = sink;
        // Cue forwarding is attached only when the recorder exposes a sink and subtitle track
        // recording is on. The sink field is still set when only the overlay is active.
        if (sink is not null && s.RecordSubtitleTrack)
        {
            // The handler reads _embeddedSubtitleSink on every cue rather than closing over the
            // local sink. Clearing the field at stop therefore halts forwarding even if a cue is
            // already being raised.
            _subtitleCueHandler = seg =>
            {
                try
                {
                    var currentSink = _embeddedSubtitleSink;
                    // A cleared sink, or a sink whose subtitle stream is not active, silently
                    // drops the cue.
                    if (currentSink is not { IsSubtitleStreamActive: true })
                        return;
                    currentSink.WriteSubtitleCue(seg.Text, seg.StartNs, seg.EndNs);
                }
                catch (Exception) { /* non-fatal */ }
            };
            // The delegate is stored so that stop can unsubscribe exactly this instance.
            _subtitleOverlay.CueEmitted += _subtitleCueHandler;
        }
    }

    /// <summary>
    /// Stops the overlay, detaches cue forwarding and writes the SRT sidecar reserved at start.
    /// Every failure is swallowed, so stopping subtitles never fails the recording stop that calls
    /// it.
    /// </summary>
    private async Task StopSubtitleOverlayAsync()
    {
        if (_subtitleOverlay is null) return;
        try
        {
            await _subtitleOverlay.StopRecordingAsync().ConfigureAwait(false);
        }
        catch (Exception) { /* swallow */ }

        // Detach cue forwarding.
        if (_subtitleCueHandler is not null)
        {
            _subtitleOverlay.CueEmitted -= _subtitleCueHandler;
            _subtitleCueHandler = null;
        }
        // Clearing the sink after unsubscribing also stops any cue still in flight, because the
        // handler checks this field before writing.
        _embeddedSubtitleSink = null;

        // Write the externally-tracked sidecar SRT.
        try
        {
            var sidecar = _subtitleSrtSidecarPath;
            // The path is cleared before writing, so a second stop call writes nothing. For
            // example, a recording at "take.mkv" gets at most one "take.srt".
            _subtitleSrtSidecarPath = null;
            if (sidecar is not null)
            {
                // A null snapshot becomes empty. Empty or whitespace-only text produces no file.
                var srt = _subtitleOverlay.GetSrtSnapshot() ?? "";
                if (!string.IsNullOrWhiteSpace(srt))
                {
                    try
                    {
                        // UTF8Encoding(false) writes the sidecar without a byte order mark.
                        File.WriteAllText(sidecar, srt, new UTF8Encoding(false));
                    }
                    catch (Exception) { /* non-fatal */ }
                }
            }
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Returns the recorder to use. It prefers _recorder, then the provider's existing capture
    /// service, and only otherwise initializes a new one. Only the newly initialized service is
    /// stored in _recorder. Event wiring is requested on every path, and the generation it returns
    /// is discarded.
    /// </summary>
    private async Task<MediaCaptureService> EnsureCaptureServiceAsync()
    {
        var service = _recorder ?? _captureProvider.CaptureService;
        if (service is null)
        {
            service = await _captureProvider.InitializeAsync();
            WireRecorderEvents(service);
            _recorder = service;
            return service;
        }
        WireRecorderEvents(service);
        return service;
    }

    /// <summary>
    /// Allocates the primary output path. The allocator is told whether an embedded subtitle stream
    /// is enabled. A blank directory or null settings throws before allocation.
    /// </summary>
    private static string GenerateOutputPath(string outputDirectory, RecorderSettings settings)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(outputDirectory);
        ArgumentNullException.ThrowIfNull(settings);
        return new RecordingOutputPathAllocator().AllocatePrimary(
            outputDirectory, settings, settings.EnableSubtitleStream);
    }

    /// <summary>
    /// Subscribes the service's handlers to a recorder through _recorderEvents and returns what
    /// Acquire returns. Status, progress and audio-level callbacks are dropped unless their
    /// generation is still current. Completion and error callbacks receive the owner and generation
    /// and do their own checks: completion requires the generation to be current, and errors
    /// require it to be retainable.
    /// </summary>
    private long WireRecorderEvents(MediaCaptureService recorder) =>
        _recorderEvents.Acquire(recorder,
            (owner, generation) => new RecorderEventSubscription(owner,
                status =>
                {
                    if (_recorderEvents.IsCurrent(generation))
                        OnRecorderStatusChanged(status);
                },
                progress =>
                {
                    if (_recorderEvents.IsCurrent(generation))
                        OnRecorderProgressUpdated(progress);
                },
                completion => OnRecorderCompleted(owner, generation, completion),
                level =>
                {
                    if (_recorderEvents.IsCurrent(generation))
                        OnAudioLevelUpdated(level);
                },
                (engineId, error) => OnRecorderError(owner, generation, engineId, error),
                (engineId, error) => OnStreamingError(owner, generation, engineId, error)));

    /// <summary>
    /// Status from the primary graph is ignored while a non-primary recording is selected.
    /// Otherwise observers are notified directly and the UI status is updated through a posted
    /// action.
    /// </summary>
    private void OnRecorderStatusChanged(RecordingStatus status)
    {
        // Mini Recording owns a detached engine graph. Ignore status
        // callbacks from the primary graph when its taxonomy is selected.
        if (!IsPrimaryRecording)
            return;
        _observerEvents.Post(StatusChanged, status, "recording status");
        DispatchUI(() => _recordingStatus.Status = status);
    }

    /// <summary>
    /// ProgressUpdated is raised synchronously on the recorder's callback thread, before the UI
    /// copy of the progress is queued.
    /// </summary>
    private void OnRecorderProgressUpdated(RecordingProgress progress)
    {
        // Mini Recording owns a detached engine graph. Ignore progress
        // callbacks from the primary graph when its taxonomy is selected.
        if (!IsPrimaryRecording)
            return;

        ProgressUpdated?.Invoke(progress);

        DispatchUI(() =>
        {
            _recordingStatus.UpdateProgress(progress);
        });
    }

    /// <summary>
    /// Handles one engine output finishing. Completions from a stale generation are ignored. The
    /// completion is stored on its session first, so a pending remux path can be read. The session
    /// is then claimed, and only the first termination of a published session with no retained
    /// failure continues. Mini and agent trackers complete their own outputs, and only non-agent
    /// outputs raise the public completion events and set Completed status.
    /// </summary>
    private void OnRecorderCompleted(
        MediaCaptureService recorder,
        long recorderGeneration,
        RecordingOutputCompletion completion)
    {
        // A finalization scope is held for the whole handler and released when it returns,
        // including on early returns.
        using var finalizationScope = _projectLiveOutputs?.BeginFinalization();
        var completedId = completion.OutputId;
        _ = completion.Path;
        ArgumentNullException.ThrowIfNull(recorder);
        if (!_recorderEvents.IsCurrent(recorderGeneration))
            return;

        // The completion must be retained before the session is removed below, because the lookup
        // needs the session still registered.
        var remuxMkvPath = RetainRecordingCompletion(recorderGeneration, completion);
        var termination = RemoveSessionByEngineId(recorderGeneration, completedId);
        if (!termination.IsFirst || !termination.WasPublished || termination.RetainedFailure is not null)
            return;
        // Audience is read before either tracker completes the engine, so the decision below
        // reflects the output as it stood at completion time.
        var isAgentAudience = _agentRecordingOutputs.IsAudience(
            recorderGeneration, completedId);
        _miniRecordingOutputs.TryCompleteEngine(
            recorderGeneration, completion, remuxMkvPath);
        _agentRecordingOutputs.TryCompleteEngine(
            recorderGeneration, completion, remuxMkvPath);
        // Take origins are completed here only when no remux MKV path is pending for this output.
        if (remuxMkvPath is null && _takeOrigins is not null)
            _ = _takeOrigins.CompleteAsync(completion.Artifacts);
        // Agent outputs stop here: they raise no public completion events and do not change
        // recording status.
        if (isAgentAudience)
            return;

        // When the publisher declines to publish, the UI status is left unchanged.
        if (!_recordingCompletionPublisher.TryPublishEngineCompletion(
                completion, remuxMkvPath,
                RecordingArtifactsCompleted, RecordingCompleted))
            return;
        DispatchUI(() =>
        {
            _recordingStatus.Status = RecordingStatus.Completed;
            _recordingStatus.SetLastRecordingArtifacts(completion.Artifacts);
        });
    }

    /// <summary>
    /// Under the sessions lock, finds the session for the completed output and stores the
    /// completion on it. It returns the session's pending remux MKV path, which may be null. It
    /// also returns null, storing nothing, when there is no session, no recorded owner, or an owner
    /// from a different generation.
    /// </summary>
    private string? RetainRecordingCompletion(
        long recorderGeneration,
        RecordingOutputCompletion completion)
    {
        lock (_sessionsLock)
        {
            var session = FindByEngineIdLocked(completion.OutputId);
            if (session is null ||
                !_sessionRecorderOwners.TryGetValue(session, out var owner) ||
                owner.Generation != recorderGeneration) return null;
            session.RecordingCompletion = completion;
            return session.PendingRemuxMkvPath;
        }
    }

    /// <summary>
    /// Handles a recording sink error. A positive engineId targets one output, with mini and agent
    /// audiences handled separately. A zero or negative id fails every recording output of the
    /// generation. For example, with id 3 and no special audience: session 3 is claimed, recording
    /// and streaming status are set to failed, output 3 is released without stopping, and take
    /// paths are released if that cleanup reports true.
    /// </summary>
    private void OnRecorderError(
        MediaCaptureService recorder,
        long recorderGeneration,
        int engineId,
        Exception ex)
    {
        using var finalizationScope = _projectLiveOutputs?.BeginFinalization();
        ArgumentNullException.ThrowIfNull(recorder);
        // A generation that can no longer be retained is stale, so the error is dropped without
        // logging or cleanup.
        if (!_recorderEvents.TryRetain(recorderGeneration, out var retainedLease))
            return;

        // A successful retain must yield a lease, because the lease is what keeps the generation
        // alive until cleanup ends.
        var cleanupLease = retainedLease ?? throw new InvalidOperationException(
            $"Generation {recorderGeneration} returned an empty cleanup lease.");
        DiagnosticsLogger.Error("RecordingService", $"Сбой записи generation={recorderGeneration}, id={engineId}: {FormatTelemetryFailure(ex)}");

        var isMiniAudience = engineId > 0 &&
                             _miniRecordingOutputs.IsAudience(recorderGeneration, engineId);
        var isAgentAudience = engineId > 0 &&
                              _agentRecordingOutputs.IsAudience(recorderGeneration, engineId);
        string[] failedPaths;
        lock (_sessionsLock)
        {
            // The failed paths are snapshotted before routing, so they are known no matter what
            // the claim step does to the session list.
            failedPaths = _sessions
                .Where(session => session.Kind == OutputSessionKind.Recording &&
                                  (engineId <= 0 || session.EngineOutputId == engineId) &&
                                  _sessionRecorderOwners.TryGetValue(session, out var owner) &&
                                  owner.Generation == recorderGeneration &&
                                  !string.IsNullOrEmpty(session.OutputPath))
                .Select(session => session.OutputPath!)
                .ToArray();
        }
        var routed = false;
        try
        {
            // For a non-positive id, the claim is synthesized as a first claim with no retained
            // session state, so whole-recording failures always schedule cleanup.
            routed = RouteTerminalOutputFailure(
                claimTerminal: () =>
                    engineId > 0
                    ? RemoveSessionByEngineId(recorderGeneration, engineId, ex)
                    : new OutputTerminalClaimResult(
                        true, false, false, ExceptionDispatchInfo.Capture(ex)),
                scheduleCleanup: () =>
                {
                    // Mini and agent audiences own their own state, so they leave the shared
                    // streaming status untouched.
                    if (!isMiniAudience && !isAgentAudience)
                        DispatchUI(() => _streamingStatus.SetFailure(ex));
                    if (engineId > 0)
                    {
                        if (!isAgentAudience)
                            DispatchUI(() => _recordingStatus.SetFailure(ex));
                        Task<bool> cleanup;
                        // Agent and mini outputs pass their start settlement, so cleanup can wait
                        // for the start to resolve. Ordinary outputs pass none and are released
                        // directly.
                        if (isAgentAudience)
                        {
                            var startSettlement =
                                _agentRecordingOutputs.GetStartSettlement(
                                    recorderGeneration, engineId);
                            cleanup = ScheduleRecordingTerminalCleanup(
                                recorder, engineId, cleanupLease!, startSettlement);
                        }
                        else
                        {
                            var startSettlement = isMiniAudience
                                ? _miniRecordingOutputs.GetStartSettlement(
                                    recorderGeneration, engineId)
                                : null;
                            cleanup = ScheduleRecordingTerminalCleanup(
                                recorder, engineId, cleanupLease!, startSettlement);
                        }
                        // Take paths are released only after cleanup confirms the output was
                        // released. The call is not awaited.
                        _ = ReleaseTakePathsAfterCleanupAsync(cleanup, failedPaths);
                        if (isMiniAudience)
                        {
                            _miniRecordingOutputs.TryFailAfterCleanup(
                                recorderGeneration, engineId, ex, cleanup);
                        }
                        if (isAgentAudience)
                        {
                            _agentRecordingOutputs.TryFailAfterCleanup(
                                recorderGeneration, engineId, ex, cleanup);
                        }
                    }
                    else
                    {
                        // A whole-recording failure removes every recording session and disables
                        // recording on the engine.
                        RemoveSessions(OutputSessionKind.Recording);
                        DispatchUI(() => _recordingStatus.SetFailure(ex));
                        var cleanup = ScheduleRecordingTerminalCleanup(
                            recorder, 0, cleanupLease!, null);
                        _ = ReleaseTakePathsAfterCleanupAsync(cleanup, failedPaths);
                    }
                },
                dispatchExternalNotification: action => DispatchUI(action),
                errorSubscribers: isAgentAudience ? null : RecordingError,
                failure: ex,
                outputName: "recording",
                stateSubscribers: null);
        }
        finally
        {
            // When routing did not take ownership of the lease, it is disposed here. Otherwise the
            // scheduled cleanup task disposes it.
            if (!routed)
                cleanupLease?.Dispose();
        }
    }

    /// <summary>
    /// Ends the take for each failed path, but only when cleanup returned true. A false result,
    /// meaning the graph was preserved or cleanup failed, leaves the takes open. Because callers do
    /// not await this, exceptions are logged instead of rethrown.
    /// </summary>
    private async Task ReleaseTakePathsAfterCleanupAsync(
        Task<bool> cleanup,
        string[] paths)
    {
        try
        {
            if (!await cleanup.ConfigureAwait(false)) return;
            foreach (var path in paths)
                _takeOrigins?.EndRecording(path);
        }
        catch (Exception ex)
        {
            DiagnosticsLogger.Error("RecordingService", ex);
        }
    }

    /// <summary>
    /// Handles a streaming sink error with the same lease and routing rules as recording errors,
    /// but without audiences or take paths. Subscribers get StreamingError and then
    /// StreamingStateChanged with false.
    /// </summary>
    private void OnStreamingError(
        MediaCaptureService recorder,
        long recorderGeneration,
        int engineId,
        Exception ex)
    {
        using var _ = _projectLiveOutputs?.BeginFinalization();
        ArgumentNullException.ThrowIfNull(recorder);
        if (!_recorderEvents.TryRetain(recorderGeneration, out var retainedLease))
            return;

        var cleanupLease = retainedLease ?? throw new InvalidOperationException(
            $"Generation {recorderGeneration} returned an empty cleanup lease.");
        DiagnosticsLogger.Error("RecordingService", $"Сбой трансляции generation={recorderGeneration}, id={engineId}: {ex.Message}");
        var routed = false;
        try
        {
            routed = RouteTerminalOutputFailure(
                claimTerminal: () =>
                    engineId > 0
                    ? RemoveStreamingSessionByEngineId(
                        recorderGeneration, engineId, ex)
                    : new OutputTerminalClaimResult(
                        true, false, false, ExceptionDispatchInfo.Capture(ex)),
                scheduleCleanup: () =>
                {
                    if (engineId > 0)
                    {
                        ScheduleStreamingTerminalCleanup(
                            recorder, engineId, cleanupLease!);
                    }
                    else
                    {
                        // A whole-streaming failure removes every streaming session before
                        // disabling streaming on the engine.
                        RemoveSessions(OutputSessionKind.Streaming);
                        ScheduleStreamingTerminalCleanup(recorder, 0, cleanupLease!);
                    }
                },
                dispatchExternalNotification: action => DispatchUI(action),
                errorSubscribers: StreamingError,
                failure: ex,
                outputName: "streaming",
                stateSubscribers: StreamingStateChanged);
        }
        finally
        {
            if (!routed)
                cleanupLease?.Dispose();
        }
    }

    /// <summary>
    /// Queues recording cleanup on the thread pool and returns whether the output's take paths may
    /// be released. It returns true when the output was settled, released or disabled, or when its
    /// start settlement faulted. It returns false when the graph is preserved or cleanup throws.
    /// The lease and finalization scope are always disposed when the task ends.
    /// </summary>
    private Task<bool> ScheduleRecordingTerminalCleanup(
        MediaCaptureService recorder, int outputId, IDisposable generationLease,
        Task<RecordingOutputStartSettlement>? startSettlement = null)
    {
        ArgumentNullException.ThrowIfNull(recorder);
        ArgumentNullException.ThrowIfNull(generationLease);
        // The finalization scope is opened on the caller's thread, before the task is queued, so
        // finalization cannot become quiescent in the gap.
        var finalization = _projectLiveOutputs?.BeginFinalization();
        // Execution context flow is suppressed only if it is not already suppressed. The queued
        // task then does not capture the caller's ambient context, and flow is restored once
        // Task.Run has queued the work.
        AsyncFlowControl? suppressedFlow = ExecutionContext.IsFlowSuppressed()
            ? null
            : ExecutionContext.SuppressFlow();
        try
        {
            return Task.Run(async () =>
            {
                try
                {
                    if (startSettlement is not null)
                    {
                        RecordingOutputStartSettlement settlement;
                        try
                        {
                            settlement = await startSettlement.ConfigureAwait(false);
                        }
                        catch (Exception settlementException)
                        {
                            DiagnosticsLogger.Error("RecordingService",
                                $"Output id={outputId} completed with an unobserved start/stop failure while cleaning up its output lease: {settlementException}");
                            return true;
                        }
                        // An output stopped before reaching AC settles its asynchronous stop and
                        // then releases the output, using the recording output service's default
                        // grace periods.
                        if (settlement.Outcome is RecordingOutputStartOutcomeKind.StoppedBeforeACTruthful)
                        {
                            await recorder.SettleAsyncStopThenReleaseOutputAsync(
                                    outputId, startSettlement,
                                    RecordingOutputService.RecordingOutputStopFinishGraceDefault,
                                    RecordingOutputService.RecordingOutputTelemetryDiscardGraceDefault)
                                .ConfigureAwait(false);
                            return true;
                        }
                        if (settlement.Outcome is RecordingOutputStartOutcomeKind.FailedBeforeACTruthful)
                        {
                            // A start that failed before AC needs observing only if a stop was
                            // actually performed. Either way, the paths may be released.
                            if (settlement.StopPerformed)
                            {
                                await recorder.ObserveStoppedOutputStartFailureAsync(
                                        outputId, startSettlement)
                                    .ConfigureAwait(false);
                            }
                            return true;
                        }
                        // Any other outcome means the start reached AC. The output graph is
                        // preserved for finalization draining, and the result is false so take
                        // paths stay open.
                        await recorder.PreserveOutputGraphAfterStartReachedACAsync(
                                outputId,
                                RecordingOutputService.RecordingOutputFinalizationDrainTimeLimitDefault)
                            .ConfigureAwait(false);
                        return false;
                    }
                    if (outputId > 0)
                    {
                        // The terminal sink error is the truthful AC boundary.
                        // A grace-bounded recorder stop cannot prove torn tail
                        // or truncated-box repair; retained residual repair owns
                        // that privacy-safe staged cleanup instead.
                        await recorder.ReleaseOutputWithoutStoppingAsync(
                                new RecordingOutputReleaseWithoutStopRequest(
                                    outputId, Path: null,
                                    IsSubtitleOutput: false,
                                    Availability: "terminalSinkFailure"))
                            .ConfigureAwait(false);
                    }
                    else
                    {
                        // Output id 0 means the failure covered all recording, so recording is
                        // disabled on the engine as a whole.
                        await recorder.DisableRecordingAsync().ConfigureAwait(false);
                    }
                    return true;
                }
                catch (Exception cleanupException)
                {
                    DiagnosticsLogger.Warn("RecordingService",
                        $"Terminal cleanup for output id={outputId} failed: {cleanupException.Message}");
                    return false;
                }
                finally
                {
                    generationLease.Dispose();
                    finalization?.Dispose();
                }
            });
        }
        finally
        {
            suppressedFlow?.Dispose();
        }
    }

    /// <summary>
    /// Fire-and-forget counterpart of recording cleanup for streams. A positive id stops that one
    /// stream; otherwise all streaming is disabled. Failures are logged, and the lease and
    /// finalization scope are always disposed.
    /// </summary>
    private void ScheduleStreamingTerminalCleanup(
        MediaCaptureService recorder, int outputId, IDisposable generationLease)
    {
        ArgumentNullException.ThrowIfNull(recorder);
        ArgumentNullException.ThrowIfNull(generationLease);
        var finalization = _projectLiveOutputs?.BeginFinalization();
        AsyncFlowControl? suppressedFlow = ExecutionContext.IsFlowSuppressed()
            ? null
            : ExecutionContext.SuppressFlow();
        try
        {
            _ = Task.Run(async () =>
            {
                try
                {
                    if (outputId > 0)
                    {
                        await recorder.StopStreamingOutputById(outputId).ConfigureAwait(false);
                    }
                    else
                    {
                        await recorder.DisableStreamingAsync().ConfigureAwait(false);
                    }
                }
                catch (Exception cleanupException)
                {
                    DiagnosticsLogger.Warn("RecordingService",
                        $"Streaming terminal cleanup failed for id={outputId}: {cleanupException.Message}");
                }
                finally
                {
                    generationLease.Dispose();
                    finalization?.Dispose();
                }
            });
        }
        finally
        {
            suppressedFlow?.Dispose();
        }
    }

    /// <summary>
    /// Decides whether this failure is the first terminal event for an output. A second error for
    /// the same output gets IsFirst false, so this returns false without cleanup or notification,
    /// and the caller keeps ownership of its lease. On a first claim, cleanup is scheduled before
    /// any notification, and true is returned even when there are no subscribers or the UI dispatch
    /// itself fails.
    /// </summary>
    internal static bool RouteTerminalOutputFailure(
        Func<OutputTerminalClaimResult> claimTerminal,
        Action scheduleCleanup,
        Action<Action> dispatchExternalNotification,
        Action<Exception>? errorSubscribers,
        Exception failure,
        string outputName,
        Action<bool>? stateSubscribers = null)
    {
        ArgumentNullException.ThrowIfNull(claimTerminal);
        ArgumentNullException.ThrowIfNull(scheduleCleanup);
        ArgumentNullException.ThrowIfNull(dispatchExternalNotification);
        ArgumentNullException.ThrowIfNull(failure);

        var termination = claimTerminal();
        if (!termination.IsFirst)
            return false;

        scheduleCleanup();
        // A failure retained by the claim takes precedence over the one that triggered this call,
        // so subscribers see the failure recorded for the output.
        var retainedFailure = termination.RetainedFailure?.SourceException ?? failure;
        if (errorSubscribers is null && stateSubscribers is null)
            return true;
        try
        {
            // Both subscriber groups run inside one dispatched action: the error comes first, then
            // the state change to false.
            dispatchExternalNotification(() =>
            {
                NotifySubscribersSafely(
                    errorSubscribers, retainedFailure, $"{outputName} error");
                NotifySubscribersSafely(stateSubscribers, false, $"{outputName} state");
            });
        }
        catch (Exception notificationException)
        {
            // UI-dispatch failures must not escape an asynchronous recorder
            // callback.
            DiagnosticsLogger.Error("RecordingService",
                $"Не удалось поставить публичное уведомление о сбое {outputName} в UI-очередь: {notificationException}");
        }
        return true;
    }

    /// <summary>
    /// Invokes each subscriber independently; one faulty external subscriber
    /// must not prevent other recorder handlers from observing a terminal
    /// callback.
    /// </summary>
    private static void NotifySubscribersSafely<T>(
        Action<T>? subscribers,
        T value,
        string notificationName)
    {
        if (subscribers is null)
            return;

        foreach (var subscriber in subscribers.GetInvocationList().Cast<Action<T>>())
        {
            try
            {
                subscriber(value);
            }
            catch (Exception notificationException)
            {
                // Only the message is logged, and the loop continues with the next subscriber.
                DiagnosticsLogger.Warn("RecordingService",
                    $"Подписчик {notificationName} бросил исключение: {notificationException.Message}");
            }
        }
    }

    /// <summary>
    /// Audio levels are forwarded synchronously on the callback thread, with no primary-recording
    /// filter, unlike status and progress.
    /// </summary>
    private void OnAudioLevelUpdated(double level)
    {
        AudioLevelUpdated?.Invoke(level);
    }

    /// <summary>
    /// Post queues the action on the Avalonia UI thread and returns immediately. Callers must not
    /// expect the status change to be visible when this returns.
    /// </summary>
    private static void DispatchUI(Action action)
    {
        Dispatcher.UIThread.Post(action);
    }

    /// <summary>
    /// Stops every dependent recording/stream session before their shared
    /// recorder and capture graph is torn down.
    /// </summary>
    public async Task<IDisposable?> StopAllOutputsForWorkspaceCloseAsync()
    {
        // This finalization hold is kept until the workspace close boundary below has begun, or
        // released if anything throws.
        var finalization = _projectLiveOutputs?.BeginFinalization();
        try
        {
            // These owner-thread checkpoints give same-turn close requests one
            // processing turn to register already-issued durable material
            // commands or later Finalize Output clearances. A request that has
            // not yet reached this owner after the turn is correctly outside
            // the bounded close snapshot.
            await Task.CompletedTask.ConfigureAwait(ConfigureAwaitOptions.ForceYielding);
            // Waiting for quiescence first lets already-started finalization work finish before
            // pending starts are canceled.
            if (_projectLiveOutputs is not null)
                await _projectLiveOutputs
                    .WaitForFinalizationQuiescenceAsync(CancellationToken.None)
                    .ConfigureAwait(false);

            // Recording and streaming epochs are independent. Snapshot both
            // pending starts before awaiting either publication.
            var pendingRecording = _provisionalStarts
                .RequestCancellationAndGetCompletion(OutputSessionKind.Recording);
            // Both cancellations are requested before either is awaited, so neither start kind can
            // progress while the other is being drained.
            var pendingStreaming = _provisionalStarts
                .RequestCancellationAndGetCompletion(OutputSessionKind.Streaming);
            // Await any canceled start work so its registration has reached a
            // deterministic outcome before the shared engine stop below.
            if (pendingRecording is not null)
                await pendingRecording.ConfigureAwait(false);
            if (pendingStreaming is not null)
                await pendingStreaming.ConfigureAwait(false);

            // Only non-primary outputs with a positive engine id are collected. The primary
            // recording and stream are stopped through their own paths below.
            int[] extraIds;
            int[] extraStreamIds;
            lock (_sessionsLock)
            {
                extraIds = _sessions
                    .Where(s => s.Kind == OutputSessionKind.Recording &&
                                !s.IsPrimary && s.EngineOutputId > 0)
                    .Select(s => s.EngineOutputId).ToArray();
                extraStreamIds = _sessions
                    .Where(s => s.Kind == OutputSessionKind.Streaming &&
                                !s.IsPrimary && s.EngineOutputId > 0)
                    .Select(s => s.EngineOutputId).ToArray();
            }
            // Failures are collected instead of thrown, so every stop is attempted before the
            // close is reported as failed.
            var failures = new List<Exception>();
            // The primary is a bound legacy owner that can exist while the
            // compatibility state remains Idle (for example, Parallel start).
            if (IsPrimaryRecording)
            {
                try { await StopRecordingAsync().ConfigureAwait(false);
                } catch (Exception ex) { failures.Add(ex); }
            }
            foreach (var id in extraIds)
            {
                try { await StopRecordingOutputAsync(id).ConfigureAwait(false);
                } catch (Exception ex) { failures.Add(ex); }
            }
            // Extra streams cannot be stopped by public id through the
            // primary-only StopStreamingAsync gate if the mirrored primary
            // stream had already reached an internal Failed state. Stop the
            // recorder-owned streams directly; primary streaming is handled
            // separately below and cannot target an extra generation.
            foreach (var id in extraStreamIds)
            {
                try { await StopStreamingOutputCoreAsync(id, true).ConfigureAwait(false);
                } catch (Exception ex) { failures.Add(ex); }
            }
            if (IsStreaming)
            {
                try { await StopStreamingCoreAsync(true).ConfigureAwait(false);
                } catch (Exception ex) { failures.Add(ex); }
            }
            // A final engine-wide streaming disable sweeps any stream not reached by the id-based
            // stops above.
            var recorder = _recorder ?? _captureProvider.CaptureService;
            if (recorder is not null)
            {
                try { await recorder.DisableStreamingAsync().ConfigureAwait(false);
                } catch (Exception ex) { failures.Add(ex); }
            }
            // A second quiescence wait covers finalization work started by the stops themselves.
            if (_projectLiveOutputs is not null)
                await _projectLiveOutputs
                    .WaitForFinalizationQuiescenceAsync(CancellationToken.None)
                    .ConfigureAwait(false);
            if (failures.Count > 0)
            {
                throw new AggregateException(
                    "Could not finalize all live outputs before closing the workspace.",
                    failures);
            }

            // Start the final boundary while this finalization hold is still
            // active; otherwise a request can enqueue between the drain and
            // transition and later miss the issued transition.
            var closeLifetime = _projectLiveOutputs?.BeginWorkspaceClose();
            // The caller owns the returned close lifetime, which is null when no project live
            // outputs exist.
            finalization?.Dispose();
            return closeLifetime;
        }
        catch when (finalization is not null)
        {
            // The filter runs this only when a hold was taken; the success path has already
            // released the hold itself.
            finalization.Dispose();
            throw;
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Cancel any pending start, then finalize the live recording, whether
        // that start produced it or it was already running.
        var pending = _provisionalStarts.RequestCancellationAndGetCompletion(OutputSessionKind.Recording);
        if (pending is not null)
        {
            await pending.ConfigureAwait(false);
            await StopRecordingAsync().ConfigureAwait(false);
        }
        else if (IsPrimaryRecording)
            await StopRecordingAsync().ConfigureAwait(false);

        // The disk space guard is disposed only after recording has stopped, so it watches the
        // recording until the stop completes.
        await _diskSpaceGuard.DisposeAsync().ConfigureAwait(false);
        if (_takeOrigins is not null)
            await _takeOrigins.DrainAsync().ConfigureAwait(false);
        // Recorder event subscriptions and the observer queue are closed last, after every step
        // that could still raise events.
        _recorderEvents.Dispose();
        _observerEvents.Close();
    }

    /// <summary>
    /// Reads IsRecording at call time; IsStreamingNow does the same for IsStreaming.
    /// </summary>
    private bool IsRecordingNow()
    {
        return IsRecording;
    }

    private bool IsStreamingNow()
    {
        return IsStreaming;
    }
}
