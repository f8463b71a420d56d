/*
 * Starts the primary stream and starts a graph recording output for the shared RecordingService.
 * The streaming start is guarded by an interlocked flag, so overlapping calls return at once. It
 * checks for a local refusal, marks the streaming status as changing state on the UI dispatcher,
 * and then awaits the core start routine. The recording start holds a project live-output start
 * scope for its whole run. It resolves the output path from the current take origin and rethrows
 * any core failure with its original stack.
 */
using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;
using CallaVia.Studio.Engine;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Engine.Interfaces;
using CallaVia.Studio.Engine.Output;
using CallaVia.Studio.Services.ProjectSync.Workspace;
using CallaVia.Studio.Services.Recording;

namespace CallaVia.Studio.Services;

public sealed partial class RecordingService
{
    public async Task StartStreamingAsync()
    {
        // The flag moves from 0 to 1 only when no other start is in progress; a second caller
        // returns without waiting for the first one to finish.
        if (Interlocked.CompareExchange(ref _isStartingStreaming, 1, 0) != 0)
            return;

        try
        {
            // Returning here still runs the finally block, which resets the flag and clears the
            // changing-state marker.
            if (IsStreaming)
                return;

            NotSupportedException? refusal = GetLocalStreamingRefusal(_streamingSettings.Settings);
            if (refusal != null)
            {
                DiagnosticsLogger.Warn("RecordingService", refusal.Message);
                DispatchUI(() =>
                {
                    _streamingStatus.SetFailure(refusal);
                });
                return;
            }
            DispatchUI(() =>
            {
                _streamingStatus.IsChangingState = true;
            });
            await StartPrimaryStreamingCoreAsync();
        }
        finally
        {
            // This runs on every path, including refusals, so IsChangingState is set to false even
            // when it was never set to true.
            DispatchUI(() =>
            {
                _streamingStatus.IsChangingState = false;
            });
            Volatile.Write(ref _isStartingStreaming, 0);
        }
    }

    public async Task<int> StartRecordingOutputAsync(
        RecordingSettings settings,
        string? outputDirectory,
        string fileBaseName,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(settings);
        var projectLiveOutputStartScope = await TryBeginLiveOutputStartAsync(ProjectLiveOutputKind.Recording, cancellationToken);
        try
        {
            // A missing scope blocks the start only while project live outputs are tracked; with
            // no tracker, recording proceeds without a scope.
            if (_projectLiveOutputs != null && projectLiveOutputStartScope == null)
                throw new InvalidOperationException("Project replacement is in progress; recording cannot start.");

            EnsurePostRecordingRemuxAvailable(settings, _remuxService != null);
            var mainVideoConfiguration = _recordSettings.RecorderConfiguration
                ?? throw new InvalidOperationException("Main video configuration is unavailable for Output Graph recording.");
            RecordedTakeOrigin? origin = _takeOrigins?.Capture();
            var outputPath = GenerateNamedOutputPath(_recordSettings.ResolveGraphOutputDirectory(outputDirectory, origin), fileBaseName, settings);
            var outcome = await StartCallaViaRecordingCoreAsync(
                    settings,
                    mainVideoConfiguration,
                    outputPath,
                    fileBaseName,
                    cancellationToken,
                    RecordingOutputAudience.Graph,
                    origin)
                .ConfigureAwait(false);
            if (outcome.Failure != null)
            {
                DiagnosticsLogger.Error("RecordingService", $"StartRecordingOutputAsync failed: {FormatTelemetryFailure(outcome.Failure)}");
                // ExceptionDispatchInfo rethrows the original exception with its stack trace
                // intact, after the failure has been logged.
                ExceptionDispatchInfo.Capture(outcome.Failure).Throw();
            }
            return outcome.EngineId;
        }
        finally
        {
            // The scope is released whether the start succeeds, fails or throws during path
            // resolution.
            projectLiveOutputStartScope?.Dispose();
        }
    }
}
