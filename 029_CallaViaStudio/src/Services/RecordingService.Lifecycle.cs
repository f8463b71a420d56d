/*
 * Creates the recorder and starts agent-driven recordings. InitializeRecorderAsync obtains the
 * capture service and wires its events. It then stores the service and hands it to the virtual
 * camera and NDI outputs before auto-start. StartAgentRecordingAsync follows the same scope rules
 * as the graph recording start, but first validates the caller's document. It wraps every failure
 * in AgentRecordingStartException, which carries whether cleanup was confirmed.
 */
using System.Threading.Channels;
using CallaVia.Studio.Engine;
using CallaVia.Studio.Engine.Interfaces;
using CallaVia.Studio.Engine.Output;
using CallaVia.Studio.Engine.Rendering;
using CallaVia.Studio.Services.ProjectSync.Workspace;
using CallaVia.Studio.Services.Recording;

namespace CallaVia.Studio.Services;

public sealed partial class RecordingService
{
    private async Task InitializeRecorderAsync()
    {
        var recorder = await _captureProvider.InitializeAsync();
        // Events are wired before the recorder is stored in _recorder or given to either output.
        WireRecorderEvents(recorder);
        _recorder = recorder;
        _virtualCamera.SetCaptureService(recorder, _recordSettings);
        _ndiOutput.SetCaptureService(recorder, _recordSettings);
        AutoStartVirtualCameraAsync();
    }

    public async Task<RecordingOutputOperation> StartAgentRecordingAsync(
        RecordingSettings settings,
        RecorderConfiguration mainVideoConfiguration,
        string outputPath,
        string displayName,
        RecordedTakeOrigin? origin,
        Func<CancellationToken, Task> validateDocument,
        CancellationToken cancellationToken)
    {
        var projectLiveOutputStartScope = await TryBeginLiveOutputStartAsync(ProjectLiveOutputKind.Recording, cancellationToken).ConfigureAwait(false);
        try
        {
            if (_projectLiveOutputs != null && projectLiveOutputStartScope == null)
                throw new InvalidOperationException("Project replacement is in progress; recording cannot start.");

            ArgumentNullException.ThrowIfNull(validateDocument);
            // Validation runs while the scope is held and before any engine output exists, so a
            // throw here releases the scope without starting anything.
            await validateDocument(cancellationToken).ConfigureAwait(false);

            var outcome = await StartCallaViaRecordingCoreAsync(
                    settings,
                    mainVideoConfiguration,
                    outputPath,
                    displayName,
                    cancellationToken,
                    RecordingOutputAudience.Agent,
                    origin)
                .ConfigureAwait(false);
            var failure = outcome.Failure;
            if (failure != null)
                throw new AgentRecordingStartException(failure, outcome.FailureCleanupConfirmed);

            // A start that reports no failure but also no operation is still treated as a failure,
            // with cleanup marked as unconfirmed.
            return outcome.Operation
                ?? throw new AgentRecordingStartException(
                    new InvalidOperationException("Agent recording did not publish an exact owned operation."),
                    false);
        }
        finally
        {
            projectLiveOutputStartScope?.Dispose();
        }
    }
}
