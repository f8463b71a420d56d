/*
 * Undoes partly started outputs and runs the core primary-stream start.
 * RollbackRecordingStartAsync removes the engine session and then stops its output, reporting
 * whether the stop succeeded. EndTakeOriginsAfterCleanupAsync closes take origins only after a
 * successful cleanup. StartPrimaryStreamingCoreAsync holds a streaming live-output scope and a
 * retained recorder event registration while it enables the engine stream. It publishes a session
 * whose callbacks update status on connect or failure. After a failed activation it removes the
 * session, stops the output and records the failure in the streaming status.
 */
using System.Collections.Concurrent;
using CallaVia.Studio.Engine;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Engine.Interfaces;
using CallaVia.Studio.Engine.Output;
using CallaVia.Studio.Services.ProjectSync.Workspace;
using CallaVia.Studio.Services.Recording;

namespace CallaVia.Studio.Services;

public sealed partial class RecordingService : IRecordingService, IAsyncDisposable, IRecordingArtifactCompletionSource, IMiniRecordingServiceOutput, IAgentRecordingServiceOutput
{
    /// <summary>
    /// When cleanup reports false, the outputs may still be running, so take origins for those
    /// paths are left open.
    /// </summary>
    private async Task EndTakeOriginsAfterCleanupAsync(Task<bool> cleanup, IEnumerable<string> paths)
    {
        try
        {
            if (!await cleanup.ConfigureAwait(false))
                return;

            foreach (var path in paths)
                _takeOrigins?.EndRecording(path);
        }
        catch (Exception ex)
        {
            // Errors from the cleanup task or from EndRecording are logged and never rethrown, so
            // awaiting this method does not fault.
            DiagnosticsLogger.Error("RecordingService", ex);
        }
    }

    private async Task<bool> RollbackRecordingStartAsync(
        MediaCaptureService recorder,
        int recorderGeneration,
        int engineId,
        Exception failure)
    {
        ArgumentNullException.ThrowIfNull(recorder);
        ArgumentNullException.ThrowIfNull(failure);
        // The session is removed before the stop is attempted, so it is gone even if stopping the
        // engine output throws.
        RemoveSessionByEngineId(recorderGeneration, engineId, failure);
        try
        {
            await recorder.StopRecordingOutputById(engineId).ConfigureAwait(false);
            return true;
        }
        catch (Exception ex)
        {
            DiagnosticsLogger.Warn("RecordingService", $"Recording start rollback failed for id={engineId}: {FormatTelemetryFailure(ex)}");
            // A false result tells the caller the engine output may not have stopped.
            return false;
        }
    }

    private async Task StartPrimaryStreamingCoreAsync()
    {
        var projectLiveOutputStartScope = await
            TryBeginLiveOutputStartAsync(ProjectLiveOutputKind.Streaming, CancellationToken.None);
        try
        {
            // Unlike the recording starts, a denied scope here ends the start silently instead of
            // throwing.
            if (_projectLiveOutputs is not null
                && projectLiveOutputStartScope is null)
            {
                return;
            }
            if (!_streamingSettings.IsEnabled)
                _streamingSettings.IsEnabled = true;

            if (!_streamingSettings.CanStream)
                return;

            var recorder = await EnsureCaptureServiceAsync();
            if (recorder == null)
                return;

            // WireRecorderEvents returns the recorder generation; the registration retained for it
            // is disposed in the inner finally on every path.
            var recorderGeneration = WireRecorderEvents(recorder);
            var recorderEventsRegistration = _recorderEvents
                .Retain(recorderGeneration);
            try
            {
                // engineId stays 0 until EnableStreamingAsync returns, so the catch below rolls
                // back only an engine output that was actually created.
                var engineId = 0;
                try
                {
                    DispatchUI(_streamingStatus.MarkConnecting);
                    engineId = await recorder.EnableStreamingAsync(_streamingSettings.Settings);
                    // The endpoint is read once here, so the success callback publishes this value
                    // even if the settings change later.
                    var publicEndpoint = _streamingSettings.Settings?.GetPublicEndpoint() ?? string.Empty;

                    // If the session cannot be published because the output already ended, the
                    // start logs and returns without marking the stream active.
                    if (!TryCreateEngineSession(
                        recorderGeneration,
                        recorder,
                        OutputSessionKind.Streaming,
                        engineId,
                        session =>
                        {
                            session.Status.IsConnecting = true;
                            session.StartTime = DateTime.Now;
                            session.Status.StartTime = session.StartTime;
                            session.ByteCount = 0;
                            session.OnDistributionConnectionSucceeded = () =>
                            {
                                session.Status.IsConnecting = false;
                                session.Status.IsActive = true;
                                session.Status.SetPublicEndpoint(publicEndpoint);
                            };
                            // Without an engine exception, a generic one is built and named after
                            // the session kind, for example "Streaming failed." for this streaming
                            // session.
                            session.OnDistributionConnectionFailed = (message, ex) =>
                            {
                                session.Status.IsConnecting = false;
                                session.Status.IsActive = false;
                                var exception = ex ?? new InvalidOperationException(
                                    $"{(session.SessionKind == OutputSessionKind.Recording ? "Recording" : "Streaming")} failed.");
                                DiagnosticsLogger.Error(
                                    "RecordingService",
                                    $"{(session.SessionKind == OutputSessionKind.Recording ? "RecordingStatus" : "StreamingStatus")} failed: {message}",
                                    exception);
                                DispatchUI(() =>
                                {
                                    // The session kind decides which status object receives the
                                    // failure.
                                    if (session.SessionKind == OutputSessionKind.Recording)
                                        _recordingStatus.SetFailure(exception);
                                    else
                                        _streamingStatus.SetFailure(exception);
                                });
                            };
                        },
                        out var duplicateTerminalFailure))
                    {
                        DiagnosticsLogger.Error(
                            "RecordingService",
                            $"Streaming id={engineId} terminated before primary session publication: {duplicateTerminalFailure?.Message ?? "output already completed"}");
                        return;
                    }

                    // Observers are notified before the UI status update is dispatched.
                    _observerEvents.Post(StreamingStateChanged, true, "streaming state");
                    DispatchUI(() =>
                    {
                        _streamingStatus.BeginStream(publicEndpoint);
                        _streamingStatus.IsActive = true;
                    });
                }
                catch (Exception activationFailure)
                {
                    if (engineId > 0)
                    {
                        // Rollback mirrors RollbackRecordingStartAsync: the session is removed
                        // first, then the engine output is stopped, and stop errors are only
                        // logged.
                        RemoveStreamingSessionByEngineId(
                            recorderGeneration,
                            engineId,
                            activationFailure);

                        try { await recorder.StopStreamingOutputById(engineId).ConfigureAwait(false); }
                        catch (Exception rollbackFailure) { DiagnosticsLogger.Warn("RecordingService", $"Streaming start rollback failed for id={engineId}: {rollbackFailure.Message}"); }
                    }

                    DiagnosticsLogger.Error("RecordingService", $"StartStreamingAsync failed: {activationFailure.Message}");
                    DispatchUI(() =>
                    {
                        _streamingStatus.Failure = activationFailure;
                        _streamingStatus.IsActive = false;
                    });
                    // Only GPU capability failures escape to the caller; every other failure is
                    // recorded in the streaming status and swallowed.
                    if (activationFailure is GpuOutputCapabilityException)
                        throw;
                }
            }
            finally
            {
                recorderEventsRegistration?.Dispose();
            }
        }
        finally
        {
            projectLiveOutputStartScope?.Dispose();
        }
    }
}
