/*
 * Stops the service's recording and streaming outputs and tears down subtitle capture. Each stop
 * asks the owning recorder or capture service to stop, then removes the matching session in a
 * finally block, so bookkeeping is cleared even when the stop fails. A recording stop first copies
 * the session's remux inputs under the sessions lock, waits for the stop with an observation
 * timeout and warns the user if finalization is slow, then may hand the finished file to the
 * automatic remux. The public stop methods log failures instead of throwing; the core methods
 * rethrow only when asked to.
 */
using System.Collections.Concurrent;
using System.Text;
using CallaVia.Studio.Engine;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Engine.Interfaces;
using CallaVia.Studio.Engine.Output;
using CallaVia.Studio.Services.Recording;
using CallaVia.Studio.Localization;
using CallaVia.Studio.ViewModels;
using CallaVia.Studio.Services.WebRtc;

namespace CallaVia.Studio.Services;

/// <summary>
/// Жизненный цикл видеозаписи и трансляции.
/// </summary>
public sealed partial class RecordingService : IRecordingService, IMiniRecordingServiceOutput, IAgentRecordingServiceOutput, IAsyncDisposable, IRecordingArtifactCompletionSource
{
    /// <summary>
    /// The owner's Generation ties every session lookup and removal here to the recorder instance
    /// that created the output.
    /// </summary>
    private async Task StopRecordingOutputAsync(RecorderSessionOwner owner, int outputId)
    {
        string? pendingRemuxPath = null;
        RecordingSettings? remuxSettings = null;
        OutputSession? stoppedSession = null;
        using (_sessionsLock.EnterScope())
        {
            var session = FindByEngineIdLocked(outputId);
            // Remux inputs are captured only if the session still belongs to this owner's
            // generation; for a session taken over by a newer generation they stay null.
            if (session is not null
                && _sessionRecorderOwners.TryGetValue(session, out var current)
                && current.Generation == owner.Generation)
            {
                stoppedSession = session;
                pendingRemuxPath = session.PendingRemuxMkvPath;
                remuxSettings = session.RecorderSettings;
            }
        }

        bool stopCompleted = false;
        try
        {
            // The stop starts here and keeps running even if the observation wait below times out.
            var stopTask = owner.Recorder.StopRecordingOutputById(outputId);
            bool timedOut = false;
            try
            {
                // WaitAsync only limits how long this method watches; a TimeoutException does not
                // cancel stopTask.
                await stopTask.WaitAsync(StopObservationTimeout).ConfigureAwait(false);
            }
            catch (TimeoutException)
            {
                timedOut = true;
            }

            if (timedOut)
            {
                // Финализация затянулась: предупреждаем пользователя и дожидаемся её до конца.
                if (!stopTask.IsCompleted)
                {
                    // IsCompleted is checked again because the stop may have finished right after
                    // the timeout, and then no warning is shown.
                    DiagnosticsLogger.Warn("RecordingService", $"Recording output {outputId} is still finalizing.");
                    DispatchUI(() => _notifications?.ShowWarning(
                        LocalizationManager.Instance.Get("Taskbar_StopRecording"),
                        LocalizationManager.Instance.Get("RecordingFinalizationDelayed")));
                }

                // Waits for the real end of finalization, so an error raised late by the stop
                // still reaches the catch below.
                await stopTask.ConfigureAwait(false);
            }

            // Reached only after a successful stop, whether or not the timeout fired.
            stopCompleted = true;
        }
        catch (Exception ex)
        {
            DiagnosticsLogger.Error("RecordingService", $"StopRecordingOutputAsync: сбой остановки id={outputId} — {FormatTelemetryFailure(ex)}");
            // Rethrows after logging; the finally block still removes the session before the
            // exception leaves.
            throw;
        }
        finally
        {
            // Runs on success and on failure, so a failed stop does not leave a stale session
            // behind.
            RemoveSessionByEngineId(owner.Generation, outputId, null);
        }

        // The decision uses the values copied under the lock, because the session itself has just
        // been removed.
        if (!ShouldStartPostStopRemux(stopCompleted, pendingRemuxPath, remuxSettings, _remuxService is not null))
            return;

        // When a remux is due, the session's completion binding is required; without it the method
        // throws instead of remuxing a file with no artifact record.
        var completion = stoppedSession?.RecordingCompletion
            ?? throw new RecordingOutputCompletionContractException(
                RecordingOutputCompletionFailure.MissingArtifactBinding,
                outputId,
                0L,
                pendingRemuxPath,
                $"Recording output {outputId} completed without an immutable " + "runtime-session artifact binding.",
                null);
        // Audience outputs of an agent recording reuse the current remux session id; every other
        // output gets a fresh id through an atomic increment.
        int remuxSessionId = _agentRecordingOutputs.IsAudience(owner.Generation, outputId)
            ? Volatile.Read(ref _remuxSessionId)
            : Interlocked.Increment(ref _remuxSessionId);
        await AutoRemuxAsync(owner.Generation, completion, pendingRemuxPath, remuxSettings!.GetTargetExtension(), remuxSettings.DeleteSourceAfterRemux, remuxSessionId).ConfigureAwait(false);
    }

    public async Task StopStreamingAsync()
    {
        // Passing false means a streaming failure is only logged and the cleanup still runs.
        await StopStreamingCoreAsync(false).ConfigureAwait(false);
    }

    private async Task StopStreamingCoreAsync(bool propagateFailure)
    {
        // The finalization scope, if any, is disposed when the method exits, after the finally
        // block's cleanup.
        using var finalization = _projectLiveOutputs?.BeginFinalization();
        // Prefers the service's own recorder and falls back to the provider's capture service;
        // with neither, the method returns without touching the sessions or the status.
        var capture = _recorder ?? _captureProvider.CaptureService;
        if (capture is null)
            return;

        try
        {
            try
            {
                await capture.DisableStreamingAsync();
            }
            catch (Exception ex)
            {
                DiagnosticsLogger.Error("RecordingService", "StopStreamingAsync failed: " + ex.Message);
                if (propagateFailure)
                    throw;
            }
        }
        finally
        {
            // Cleanup sits in finally, so the streaming sessions, the observers and the UI status
            // are reset even after a failed disable.
            RemoveSessions(OutputSessionKind.Streaming);
            _observerEvents.Post(StreamingStateChanged, false, "streaming state");
            DispatchUI(() =>
            {
                _streamingStatus.MarkStopped();
                _streamingStatus.StreamUrl = string.Empty;
            });
        }
    }

    public async Task StopStreamingOutputAsync(int outputId)
    {
        await StopStreamingOutputCoreAsync(outputId, false).ConfigureAwait(false);
    }

    private async Task StopStreamingOutputCoreAsync(int outputId, bool propagateFailure)
    {
        // Id 0 is treated as "no output" and ignored.
        if (outputId == 0)
            return;

        using var finalization = _projectLiveOutputs?.BeginFinalization();
        RecorderSessionOwner owner;
        using (_sessionsLock.EnterScope())
        {
            var session = FindStreamingByEngineIdLocked(outputId);
            // The owner is read inside the lock and used after it; an unknown id returns quietly
            // without logging.
            if (session is null || !_sessionRecorderOwners.TryGetValue(session, out owner))
                return;
        }

        try
        {
            try
            {
                await owner.Recorder.StopStreamingOutputById(outputId).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                DiagnosticsLogger.Error("RecordingService", $"StopStreamingOutputAsync: сбой остановки id={outputId} — {ex.Message}");
                if (propagateFailure)
                    throw;
            }
        }
        finally
        {
            // Removal is keyed by the owner's generation, so it matches only the session that this
            // owner started.
            RemoveStreamingSessionByEngineId(owner.Generation, outputId, null);
            _observerEvents.Post(StreamingStateChanged, false, "streaming state");
        }
    }

    private async Task StopSubtitleOverlayAsync()
    {
        // With no overlay there is nothing to stop or save.
        if (_subtitleOverlay is null)
            return;

        try
        {
            // Errors from the overlay are swallowed so that unsubscribing and saving the sidecar
            // still happen.
            await _subtitleOverlay.StopRecordingAsync().ConfigureAwait(false);
        }
        catch (Exception)
        {
        }

        if (_subtitleCueHandler is not null)
        {
            // Detaching the handler stops cues from arriving after the recording has ended.
            _subtitleOverlay.CueEmitted -= _subtitleCueHandler;
            _subtitleCueHandler = null;
        }
        _embeddedSubtitleSink = null;

        // Сохранение SRT-сайдкара — по возможности, ошибки не мешают остановке.
        try
        {
            var sidecarPath = _subtitleSrtSidecarPath;
            // The path is cleared before writing, so a second stop cannot write the sidecar again.
            _subtitleSrtSidecarPath = null;
            if (sidecarPath is not null)
            {
                var srt = _subtitleOverlay.GetSrtSnapshot();
                // An empty or whitespace-only snapshot produces no file.
                if (!string.IsNullOrWhiteSpace(srt))
                {
                    try
                    {
                        // UTF-8 is written without a byte-order mark.
                        File.WriteAllText(sidecarPath, srt, new UTF8Encoding(false));
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }
        catch (Exception)
        {
        }
    }

    public async Task<RecordingOutputOperation> StartAgentRecordingAsync(
        RecordingSettings settings,
        VideoConfiguration mainVideoConfiguration,
        string outputPath,
        string? displayName,
        CancellationToken cancellationToken,
        Func<string, bool> validateDocument)
    {
        // A missing validator is rejected before any start work begins.
        ArgumentNullException.ThrowIfNull(validateDocument);
        try
        {
            return await _agentRecordingOutputs.StartAsync(settings, mainVideoConfiguration, outputPath, displayName, cancellationToken, null, validateDocument).ConfigureAwait(false);
        }
        catch (AgentRecordingStartException)
        {
            // Already-typed start failures pass through unchanged, so they are not wrapped twice.
            throw;
        }
        catch (Exception ex)
        {
            // Any other failure is wrapped, so callers handle a single exception type.
            throw new AgentRecordingStartException(ex, true);
        }
    }

    public async Task<RecordingArtifactBundle> StopMiniRecordingAsync(RecordingOutputOperation operation, CancellationToken cancellationToken)
    {
        // Returns only the artifacts from the completion that the mini-recording stop produces.
        var completion = await _miniRecordingOutputs.StopAsync(operation, cancellationToken).ConfigureAwait(false);
        return completion.Artifacts;
    }
}
