/*
 * Adapts the recording service to the Mini output gateway. StartAsync builds a request from the
 * factory and, when a disposition is configured, runs artifact recovery for the output directory
 * once. It then checks capacity and starts the recording. StopAsync passes straight through to the
 * service. A capacity failure surfaces as MiniRecordingCapacityException, which carries the
 * preflight code.
 */
using CallaVia.Studio.Domain.Mini.Takes;
using CallaVia.Studio.Engine;
using CallaVia.Studio.Engine.Output;
using CallaVia.Studio.Services.Recording;

namespace CallaVia.Studio.Services.Mini.Takes;

internal sealed class RecordingServiceMiniOutputGateway : IMiniRecordingOutputGateway
{
    private readonly IMiniRecordingServiceOutput _recordingService;
    private readonly MiniRecordingCapacityPreflight _preflight;
    private readonly Func<long, MiniTakeId, MiniRecordingOutputRequest> _requestFactory;
    private readonly MiniTakeArtifactDisposition? _disposition;
    /// <summary>
    /// Kept per gateway, so recovery for a directory goes through the same coordinator on every
    /// start.
    /// </summary>
    private readonly MiniDispositionRecoveryCoordinator _recoveryCoordinator = new();

    internal RecordingServiceMiniOutputGateway(
        IMiniRecordingServiceOutput recordingService,
        MiniRecordingCapacityPreflight preflight,
        Func<long, MiniTakeId, MiniRecordingOutputRequest> requestFactory,
        MiniTakeArtifactDisposition? disposition = null)
    {
        ArgumentNullException.ThrowIfNull(recordingService);
        ArgumentNullException.ThrowIfNull(preflight);
        ArgumentNullException.ThrowIfNull(requestFactory);
        _recordingService = recordingService;
        _preflight = preflight;
        _requestFactory = requestFactory;
        _disposition = disposition;
    }

    public async ValueTask<RecordingOutputOperation> StartAsync(
        long sessionGeneration,
        MiniTakeId takeId,
        CancellationToken cancellationToken)
    {
        // Checked before the factory, the recovery or the preflight does any work.
        cancellationToken.ThrowIfCancellationRequested();
        var request = _requestFactory(sessionGeneration, takeId) ??
            throw new InvalidOperationException("Mini recording request factory returned null.");
        // Recovery must commit before the capacity check and the start. A failed recovery aborts
        // the start with IOException.
        await RecoverOutputDirectoryOnceAsync(request.OutputPath, cancellationToken)
            .ConfigureAwait(false);
        var capacity = _preflight.Check(request.CapacityPlan);
        if (!capacity.IsAccepted)
        {
            // A rejected preflight stops the start before the recording service is called.
            throw new MiniRecordingCapacityException(capacity.Failure);
        }

        return await _recordingService.StartMiniRecordingOutputAsync(
            request.OutputSettings,
            request.MainVideoConfiguration,
            request.OutputPath,
            request.DisplayName,
            cancellationToken,
            request.Origin).ConfigureAwait(false);
    }

    /// <summary>
    /// Validates the configurations and artifact plan, then delegates. The caller supplies
    /// headroomBytes directly.
    /// </summary>
    internal static MiniRecordingOutputRequest CreateRequest(
        RecorderConfiguration configuration,
        RecorderConfiguration mainVideoConfiguration,
        RecordingOutputArtifactPlan artifacts,
        string displayName,
        long headroomBytes,
        long? provenVideoMaximumBytesPerSecond = null)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        ArgumentNullException.ThrowIfNull(mainVideoConfiguration);
        ArgumentNullException.ThrowIfNull(artifacts);
        return MiniRecordingOutputRequest.Create(configuration, mainVideoConfiguration,
            artifacts, displayName, headroomBytes, provenVideoMaximumBytesPerSecond);
    }

    /// <summary>
    /// Variant with no headroom argument, which also forwards an optional take origin.
    /// </summary>
    internal static MiniRecordingOutputRequest CreateQualityDerivedRequest(
        RecorderConfiguration configuration,
        RecorderConfiguration mainVideoConfiguration,
        RecordingOutputArtifactPlan artifacts,
        string displayName,
        long? provenVideoMaximumBytesPerSecond = null,
        RecordedTakeOrigin? origin = null)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        ArgumentNullException.ThrowIfNull(mainVideoConfiguration);
        ArgumentNullException.ThrowIfNull(artifacts);
        return MiniRecordingOutputRequest.CreateQualityDerived(
            configuration, mainVideoConfiguration, artifacts, displayName,
            provenVideoMaximumBytesPerSecond, origin);
    }

    private async Task RecoverOutputDirectoryOnceAsync(string outputPath, CancellationToken cancellationToken)
    {
        if (_disposition is null)
        {
            return;
        }

        // A path whose directory name is null is rejected rather than recovered.
        var outputDirectory = Path.GetDirectoryName(outputPath) ??
            throw new InvalidDataException("Prepared Mini recording path has no output directory.");
        // The recovery delegate gets CancellationToken.None, while the caller's token is passed to
        // RunOnceAsync.
        var result = await _recoveryCoordinator.RunOnceAsync(
            outputDirectory,
            () => _disposition.RecoverAsync(
                outputDirectory, CancellationToken.None), cancellationToken)
            .ConfigureAwait(false);
        if (!result.IsCommitted)
        {
            throw new IOException($"Mini disposition recovery failed with code {result.Failure}.");
        }
    }

    public async ValueTask<RecordingArtifactBundle> StopAsync(
        RecordingOutputOperation operation,
        CancellationToken cancellationToken) =>
        await _recordingService.StopMiniRecordingOutputAsync(operation, cancellationToken)
            .ConfigureAwait(false);
}

/// <summary>
/// Derives from IOException, so handlers for I/O failures also catch it. Failure exposes the
/// preflight code.
/// </summary>
internal sealed class MiniRecordingCapacityException : IOException
{
    internal MiniRecordingCapacityException(MiniRecordingCapacityFailure failure)
        : base($"Mini recording capacity preflight failed with code {failure}.")
    {
        Failure = failure;
    }

    internal MiniRecordingCapacityFailure Failure { get; }
}
