using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using CallaVia.Studio.Engine;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Engine.Interfaces;
using CallaVia.Studio.Engine.Output;
using CallaVia.Studio.Services.Recording;

namespace CallaVia.Studio.Services;

/// <summary>
/// Recording and streaming service.
/// </summary>
public sealed partial class RecordingService : IRecordingService, IAsyncDisposable,
    IRecordingArtifactCompletionSource,
    IMiniRecordingServiceOutput,
    IAgentRecordingServiceOutput
{
    private async Task AutoRemuxAsync(
        RecordingOutputCompletion sourceCompletion,
        long recorderGeneration,
        string mkvPath,
        string targetExtension,
        bool deleteSource,
        long sessionId)
    {
        ArgumentNullException.ThrowIfNull(sourceCompletion);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(recorderGeneration);

        var mp4Path = Path.ChangeExtension(mkvPath, "." + targetExtension);
        var isAgentAudience = _agentRecordingOutputs.IsAudience(recorderGeneration, sourceCompletion.OutputId);
        // The result is discarded; only the agent audience decides whether UI status updates are
        // suppressed.
        _ = _miniRecordingOutputs.IsAudience(recorderGeneration, sourceCompletion.OutputId);
        // Agent-owned recordings never touch the shared status, so agent remuxes leave the
        // user-visible progress alone.
        if (!isAgentAudience)
        {
            DispatchUI(() =>
            {
                _recordingStatus.Status = Engine.RecordingStatus.Remuxing;
                _recordingStatus.RemuxProgress = 0d;
            });
        }

        try
        {
            RecordingDiskSpaceAdmission.EnsureCanRemux(_volumeSpace, mkvPath, targetExtension);
            var progress = new Progress<double>(p =>
            {
                if (!isAgentAudience)
                    DispatchUI(() => _recordingStatus.RemuxProgress = p);
            });
            var remuxSucceeded = await _remuxService.RemuxAsync(
                mkvPath,
                mp4Path,
                new MediaRemuxOptions(deleteSource) { UseAacPresentationTiming = true },
                progress,
                CancellationToken.None);
            // Read the session id only after the remux finishes. A newer stop may have started its
            // own remux meanwhile, and the routing below then treats this completion as
            // superseded.
            var superseded = Volatile.Read(ref _remuxSessionId) != sessionId;
            // Check success before any completion is published, so a failed remux goes through the
            // catch path and keeps the source artifacts.
            RequireSuccessfulPostStopRemux(remuxSucceeded, mkvPath, mp4Path);

            if (_takeOrigins != null)
            {
                await _takeOrigins.CompleteAsync(
                        RecordingCompletionPublisher.BindRemuxCompletion(sourceCompletion, mkvPath, mp4Path).Artifacts)
                    .ConfigureAwait(false);
            }

            var routing = RouteSuccessfulRemuxCompletion(superseded);
            var miniCompletion = _miniRecordingOutputs.CompleteRemuxIfOwned(
                recorderGeneration,
                sourceCompletion,
                mkvPath,
                mp4Path);
            RecordingOutputCompletion targetCompletion;
            // An agent output that was the audience must still own the remux here. A null means
            // ownership was lost, and that is treated as a failure rather than silently skipped.
            if (isAgentAudience)
            {
                targetCompletion = _agentRecordingOutputs.CompleteRemuxIfOwned(
                                       recorderGeneration,
                                       sourceCompletion,
                                       mkvPath,
                                       mp4Path)
                                   ?? throw new InvalidOperationException(
                                       "Agent recording lost its committed remux owner.");
            }
            else if (miniCompletion is not null)
            {
                targetCompletion = _recordingCompletionPublisher.PublishRemuxCompletion(
                    sourceCompletion,
                    mkvPath,
                    mp4Path,
                    RecordingArtifactsCompleted,
                    RecordingCompleted);
            }
            else if (routing.PublishCompleted)
            {
                targetCompletion = _recordingCompletionPublisher.PublishRemuxCompletion(
                    sourceCompletion,
                    mkvPath,
                    mp4Path,
                    RecordingArtifactsCompleted,
                    RecordingCompleted);
            }
            else
            {
                // A superseded remux binds the converted artifacts without raising the completion
                // events, so listeners see only the newest recording.
                targetCompletion = RecordingCompletionPublisher.BindRemuxCompletion(sourceCompletion, mkvPath, mp4Path);
            }

            if (routing.UpdateLatestStatus && !isAgentAudience)
            {
                DispatchUI(() =>
                {
                    _recordingStatus.Status = Engine.RecordingStatus.Completed;
                    _recordingStatus.SetLastRecordingArtifacts(targetCompletion.Artifacts);
                    _recordingStatus.RemuxProgress = 1d;
                });
            }
        }
        catch (Exception ex)
        {
            // Complete take origins with the source artifacts, because the converted file cannot
            // be relied on after a failure.
            if (_takeOrigins != null)
                await _takeOrigins.CompleteAsync(sourceCompletion.Artifacts).ConfigureAwait(false);

            DiagnosticsLogger.Error(
                "RecordingService",
                "AutoRemux failed; recoverable source retained: " + FormatTelemetryFailure(ex));
            // Failure is reported to the first owner that accepts it. The shared status is changed
            // only when neither mini nor agent output owns the output and no newer remux session
            // has started.
            if (!_miniRecordingOutputs.TryFail(recorderGeneration, sourceCompletion.OutputId, ex) &&
                !_agentRecordingOutputs.TryFail(recorderGeneration, sourceCompletion.OutputId, ex) &&
                Volatile.Read(ref _remuxSessionId) == sessionId)
            {
                DispatchUI(() =>
                {
                    _recordingStatus.SetFailure(ex);
                    _recordingStatus.SetLastRecordingArtifacts(sourceCompletion.Artifacts);
                });
            }

            // Rethrow after recording the failure so the caller still observes the fault.
            throw;
        }
    }

    private async Task AutoStartVirtualCameraAsync()
    {
        try
        {
            // The virtual camera start is delayed by one second. Any failure is swallowed so this
            // background start cannot fault its caller.
            await Task.Delay(1000);
            await _virtualCamera.AutoStartIfEnabledAsync();
        }
        catch (Exception)
        {
        }
    }

    public async ValueTask DisposeAsync()
    {
        // A recording start that is still pending is cancelled and awaited first. The recording is
        // then stopped, so later disposal does not race a half-started session.
        var pendingStart = _provisionalStarts.RequestCancellationAndGetCompletion(OutputSessionKind.Record);
        if (pendingStart != null)
        {
            await pendingStart.ConfigureAwait(false);
            await StopRecordingAsync().ConfigureAwait(false);
        }

        await _diskSpaceGuard.DisposeAsync().ConfigureAwait(false);
        if (_takeOrigins != null)
            await _takeOrigins.DrainAsync().ConfigureAwait(false);
        _recorderEvents.Dispose();
        _observerEvents.Close();
    }

    private async Task<MediaCaptureService> GetOrCreateRecorderAsync()
    {
        // An existing recorder is reused, whether it is cached or already held by the provider.
        // Events are wired on every call, so WireRecorderEvents must tolerate repeated calls.
        var recorder = _recorder ?? _captureProvider.CaptureService;
        if (recorder != null)
        {
            WireRecorderEvents(recorder);
            return recorder;
        }

        recorder = await _captureProvider.InitializeAsync();
        WireRecorderEvents(recorder);
        // Cache the recorder only after initialization succeeds, so a failed initialization is
        // retried on the next call.
        _recorder = recorder;
        return recorder;
    }
}
