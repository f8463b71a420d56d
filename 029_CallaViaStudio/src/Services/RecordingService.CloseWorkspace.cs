/*
 * Shuts down live recording and streaming outputs when a workspace closes, and stops either the
 * primary recording or a single recording output. CloseWorkspaceAsync holds a finalization scope
 * from _projectLiveOutputs and waits for quiescence and for any pending provisional starts. It
 * then copies the secondary output ids under _sessionsLock, stops each output while collecting
 * failures, and disables streaming on the capture engine; only after that does it return the
 * workspace-close lifetime. StopRecordingAsync uses the _isChangingState flag with Interlocked so
 * only one transition runs at a time. Exact-output stops go through _recordingStopSingleFlight,
 * keyed by recorder generation and engine output id, so a later caller can await a stop that is
 * already running.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CallaVia.Studio.Core;
using CallaVia.Studio.Engine;
using CallaVia.Studio.Engine.Interfaces;
using CallaVia.Studio.Services.Recording;

namespace CallaVia.Studio.Services;

public sealed partial class RecordingService : IRecordingService, IAsyncDisposable, IRecordingArtifactCompletionSource, IMiniRecordingServiceOutput, IAgentRecordingServiceOutput
{
    #region Recording Methods

    /// <summary>
    /// Returns the lifetime from BeginWorkspaceClose, or null when there are no project live
    /// outputs, for the caller to hold.
    /// </summary>
    public async Task<IDisposable?> CloseWorkspaceAsync()
    {
        // Finalization contract: quiesce-finalize BEFORE disable/destruction.
        IDisposable? finalization = _projectLiveOutputs?.BeginFinalization();
        try
        {
            // ForceYielding makes everything after this line run asynchronously, so the caller
            // gets the task back before any waiting starts.
            await Task.CompletedTask.ConfigureAwait(ConfigureAwaitOptions.ForceYielding);
            if (_projectLiveOutputs != null)
                await _projectLiveOutputs.WaitForFinalizationQuiescenceAsync().ConfigureAwait(false);

            // Both provisional starts are cancelled and awaited first, so a start that finishes
            // late cannot add a session after the snapshot below.
            Task? recordingStart = _provisionalStarts.RequestCancellationAndGetCompletion(OutputSessionKind.Recording);
            Task? streamingStart = _provisionalStarts.RequestCancellationAndGetCompletion(OutputSessionKind.Streaming);
            if (recordingStart != null)
                await recordingStart.ConfigureAwait(false);
            if (streamingStart != null)
                await streamingStart.ConfigureAwait(false);

            // The ids are copied inside the lock because the stop calls below await and may remove
            // sessions. An EngineOutputId of 0 or less has no engine output, so that session is
            // skipped.
            int[] secondaryRecordingEngineIds;
            int[] secondaryStreamingEngineIds;
            using (_sessionsLock.EnterScope())
            {
                secondaryRecordingEngineIds = _sessions
                    .Where(session => session.Kind == OutputSessionKind.Recording
                        && !session.IsPrimary && session.EngineOutputId > 0)
                    .Select(session => session.EngineOutputId).ToArray();
                secondaryStreamingEngineIds = _sessions
                    .Where(session => session.Kind == OutputSessionKind.Streaming
                        && !session.IsPrimary && session.EngineOutputId > 0)
                    .Select(session => session.EngineOutputId).ToArray();
            }
            // Every stop is attempted even if an earlier one throws, and the failures are thrown
            // together only after the second quiescence wait.
            var closeFailures = new List<Exception>();
            if (IsPrimaryRecording)
            {
                try { await StopRecordingAsync().ConfigureAwait(false); }
                catch (Exception ex) { closeFailures.Add(ex); }
            }
            foreach (int engineId in secondaryRecordingEngineIds)
            {
                try { await StopRecordingOutputAsync(engineId).ConfigureAwait(false); }
                catch (Exception ex) { closeFailures.Add(ex); }
            }
            foreach (int engineId in secondaryStreamingEngineIds)
            {
                try { await StopStreamingOutputCoreAsync(engineId, removeSession: true).ConfigureAwait(false); }
                catch (Exception ex) { closeFailures.Add(ex); }
            }
            if (IsStreaming)
            {
                try { await StopStreamingCoreAsync(removeSession: true).ConfigureAwait(false); }
                catch (Exception ex) { closeFailures.Add(ex); }
            }
            // Uses the recorder if one is set, otherwise the capture provider's service, which may
            // be null.
            CallaVia.Studio.Engine.MediaCaptureService? discoveryEngine = _recorder ?? _captureProvider.CaptureService;
            if (discoveryEngine != null)
            {
                try { await discoveryEngine.DisableStreamingAsync().ConfigureAwait(false); }
                catch (Exception ex) { closeFailures.Add(ex); }
            }
            // Waits again because the stops above may have started more finalization work.
            if (_projectLiveOutputs != null)
                await _projectLiveOutputs.WaitForFinalizationQuiescenceAsync().ConfigureAwait(false);
            if (closeFailures.Count != 0)
                throw new AggregateException(
                    "Could not finalize all live outputs before closing the workspace.", closeFailures);
            // Reached only when every stop succeeded. The close lifetime is taken while the
            // finalization scope is still held.
            var quiescenceLifetime = _projectLiveOutputs?.BeginWorkspaceClose();
            finalization?.Dispose();
            return quiescenceLifetime;
        }
        catch
        {
            // Also covers the AggregateException above, so the finalization scope is released on
            // every failing path.
            finalization?.Dispose();
            throw;
        }
    }

    public async Task StopRecordingAsync()
    {
        // The finalization scope lasts for the whole method, including the awaited stop, and is
        // released on return or on an exception.
        using var finalization = _projectLiveOutputs?.BeginFinalization();

        Task? pendingStart = _provisionalStarts.RequestCancellationAndGetCompletion(OutputSessionKind.Recording);
        if (pendingStart != null)
            await pendingStart.ConfigureAwait(false);

        // Only the caller that swaps the flag from 0 to 1 continues; any other caller returns
        // silently. Every exit path below sets the flag back to 0.
        if (Interlocked.CompareExchange(ref _isChangingState, 1, 0) != 0)
            return; // Another recording start/stop/pause transition is already in progress.

        // With no primary recording, only the flag is reset; the UI status is never set, so
        // nothing needs clearing.
        if (!IsPrimaryRecording)
        {
            Interlocked.Exchange(ref _isChangingState, 0);
            return;
        }

        _recordingStatus.IsChangingState = true;

        OutputSession? sess;
        int primaryEngineId;
        CallaVia.Studio.Engine.RecordingSource sourceToDisable;
        RecorderSessionOwner? exactOwner;
        // Session, source, engine id and owner are read in one lock scope so that they describe
        // the same session.
        using (_sessionsLock.EnterScope())
        {
            sess = FindPrimarySession(_sessions, OutputSessionKind.Recording);
            sourceToDisable = sess?.Source ?? RecordingSource.None;
            primaryEngineId = sess?.EngineOutputId ?? 0;
            exactOwner = sess != null && _sessionRecorderOwners.TryGetValue(sess, out var owner)
                ? owner : null;
        }
        var stopDispatched = false;
        try
        {
            if (sourceToDisable != RecordingSource.None)
            {
                await StopSubtitleOverlayAsync().ConfigureAwait(false);
                // The exact path needs a positive engine id and a known owner. Otherwise the code
                // falls back to disabling recording on the engine service as a whole.
                if (primaryEngineId > 0 && exactOwner.HasValue)
                {
                    var sessionOwner = exactOwner.Value;
                    // Set before the await, so the finally block leaves the session in place even
                    // if the exact stop throws.
                    stopDispatched = true;
                    await _recordingStopSingleFlight.RunAsync(
                        sessionOwner.Generation, primaryEngineId, async () =>
                    {
                        await _engineManagerMediaOperations.SetRecordingSourceExactAsync(
                            primaryEngineId, RecordingSource.None).ConfigureAwait(false);
                    }).ConfigureAwait(false);
                }
                else
                {
                    var svc = _recorder ?? _captureProvider.CaptureService;
                    if (svc != null)
                        await svc.DisableRecordingAsync();
                }
            }
        }
        finally
        {
            // Guarantee state flags are cleared and UI is notified even on exceptions.
            if (!stopDispatched && sess != null)
                RemoveSession(sess);
            // The flag is reset before the UI update is queued, so a new transition can begin
            // before IsChangingState is cleared on the UI.
            Interlocked.Exchange(ref _isChangingState, 0);
            DispatchUI(() => _recordingStatus.IsChangingState = false);
        }
    }

    public async Task StopRecordingOutputAsync(int outputId, long? expectedGeneration = null)
    {
        // An id of 0 names no output, so there is nothing to stop.
        if (outputId == 0)
            return;

        using var finalization = _projectLiveOutputs?.BeginFinalization();

        RecorderSessionOwner? exactOwner = null;
        RecordingStopSingleFlight.Registration? registration = null;
        using (_sessionsLock.EnterScope())
        {
            var session = FindByEngineIdLocked(outputId);
            if (session != null && _sessionRecorderOwners.TryGetValue(session, out var owner))
            {
                // A generation mismatch throws inside the lock scope; disposing the scope releases
                // the lock.
                if (expectedGeneration.HasValue && owner.Generation != expectedGeneration.Value)
                    throw new InvalidOperationException("The recording id belongs to a different recorder generation.");
                exactOwner = owner;
                // Registering under the lock lets a concurrent stop for the same generation and id
                // find this registration.
                registration = _recordingStopSingleFlight.Register(owner.Generation, outputId);
            }
        }

        if (registration != null && exactOwner.HasValue)
        {
            await _recordingStopSingleFlight.Start(registration, async () =>
            {
                await _engineManagerMediaOperations.SetRecordingSourceExactAsync(
                    outputId, RecordingSource.None).ConfigureAwait(false);
            });
            return;
        }

        // With no session or owner found, the method awaits any stop already active for the
        // output, matched by generation when one is given and by id otherwise. If there is none,
        // it completes at once.
        Task? activeStop;
        bool hasActiveStop = expectedGeneration.HasValue
            ? _recordingStopSingleFlight.TryGetActive(expectedGeneration.Value, outputId, out activeStop)
            : _recordingStopSingleFlight.TryGetActive(outputId, out activeStop);
        await (hasActiveStop ? activeStop! : Task.CompletedTask);
    }

    #endregion
}
