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
    /// <summary>
    /// Fire-and-forget remux of a fresh MKV into MP4 (or another chosen container).
    /// Not awaited by the caller - the recording completes and the UI unblocks while this
    /// runs in the background.
    /// </summary>
    private async Task AutoRemuxAsync(
        long recorderGeneration,
        Engine.Output.RecordingOutputCompletion sourceCompletion,
        string mkvPath,
        string targetExtension,
        bool deleteSource,
        int sessionId)
    {
        if (_remuxService is null) return;
        // The semaphore for the current stop flight is preferred, so the remux and the completion
        // publish use the same semaphore.
        var remuxSemaphore = _recordingStopSingleFlight.Current?.RemuxSemaphore
            ?? _remuxSemaphore;
        var remuxStartedAt = TimeProvider.System.GetTimestamp();

        // Only one background remux at a time - concurrent FFmpeg processes compete for I/O.
        await remuxSemaphore.WaitAsync().ConfigureAwait(false);
        try
        {
            AppendShutdownDiagnostic(
                $"post-stop remux started source='{mkvPath}' target='{targetExtension}'");
            // For example, C:\rec\take.mkv with ".mp4" becomes C:\rec\take.mp4, written next to
            // the source.
            var mp4Path = System.IO.Path.ChangeExtension(mkvPath, targetExtension!);
            var result = await _remuxService.RemuxAsync(mkvPath, mp4Path);
            if (result.Success)
            {
                // Delete the MKV source only when the user picked a non-MKV container;
                // otherwise the fallback MKV IS the user's preferred container and must stay.
                if (deleteSource && _remuxService.CanDelete(result.SourcePath, result.TargetPath))
                    TryDeleteFile(result.SourcePath);
                DiagnosticsLogger.Info(nameof(RecordingService),
                    $"Авто-перемуксинг MP4 завершён: {result.TargetPath}");
            }
            else
            {
                DiagnosticsLogger.Warn(nameof(RecordingService),
                    $"Авто-перемуксинг MP4 прерван: {result.Error ?? result.ExitCode!.Value.ToString()}");
            }
            var remuxElapsed = TimeProvider.System.GetElapsedTime(remuxStartedAt).TotalSeconds;
            AppendShutdownDiagnostic(
                $"post-stop remux completed source='{result.SourcePath}' target='{result.TargetPath}' " +
                $"success={result.Success} exitCode={result.ExitCode?.ToString(CultureInfo.InvariantCulture) ?? "none"} " +
                $"sourceExists={File.Exists(result.SourcePath)} targetExists={File.Exists(result.TargetPath)} elapsedSeconds={remuxElapsed:0.0}"
                + (string.IsNullOrWhiteSpace(result.Error) ? string.Empty : $" error='{result.Error}'"));

            // Only a verified remux is published; a failure keeps the source and is
            // reported as a recording error.
            RequireSuccessfulPostStopRemux(
                result.Success, result.SourcePath, result.TargetPath);
            // Both the take origin and the generation's completion must be claimed. If either
            // claim fails, this remux publishes nothing.
            if (_takeOrigins!.TryClaim(sessionId, out var origin)
                && _recordingCompletionPublisher.TryClaim(
                    recorderGeneration,
                    nameof(RecordingService),
                    out var ownership))
            {
                try {
                    await _recordingCompletionPublisher.PublishSuccessAsync(
                        recorderGeneration,
                        sourceCompletion,
                        batch => sourceCompletion.ReplaceVideo(
                            this,
                            result.TargetPath,
                            batch,
                            origin),
                        remuxSemaphore,
                        ownership);
                }
                finally {
                    ownership.Dispose();
                }
            }
        }
        catch (Exception ex)
        {
            // An AggregateException is flattened so that subscribers receive its inner exception,
            // not the wrapper.
            if (ex is AggregateException aggregate && aggregate.Flatten().InnerException is { })
                ex = aggregate.Flatten().InnerException!;
            _takeOrigins!.Release(
                sessionId,
                nameof(RecordingService),
                "автоперемуксинг завершился без ремукнутого события");
            RecordingError?.Invoke(ex);
        }
        finally
        {
            // The semaphore is released on every path, so a failed remux does not block the next
            // one.
            remuxSemaphore.Release();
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
        // then stopped, as is one already running, so later disposal does not race a live session.
        var pendingStart = _provisionalStarts.RequestCancellationAndGetCompletion(OutputSessionKind.Record);
        if (pendingStart != null)
        {
            await pendingStart.ConfigureAwait(false);
            await StopRecordingAsync().ConfigureAwait(false);
        }
        else if (IsPrimaryRecording)
            await StopRecordingAsync().ConfigureAwait(false);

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
