/*
 * Declares the recording output gateway for a take, and the exception thrown for a target with no
 * declared MediaRole. StartAsync takes a session generation and take id and returns an operation.
 * StopAsync needs that same operation and returns the artifact bundle, so Stop depends on Start's
 * result.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using CallaVia.Studio.Domain;
using CallaVia.Studio.Domain.Mini.Scenarios;
using CallaVia.Studio.Domain.Mini.Takes;
using CallaVia.Studio.Engine;
using CallaVia.Studio.Engine.Output;
using CallaVia.Studio.Services.Mini.Scenarios.VlScenario;
using CallaVia.Studio.Services.Recording;

namespace CallaVia.Studio.Services.Mini.Takes;

internal sealed class TargetUnboundException : InvalidOperationException
{
    internal TargetUnboundException() : base("The Mini recording target has no current declared MediaRole.") { }
}

internal interface IMiniRecordingOutputGateway
{
    ValueTask<RecordingOutputOperation> StartAsync(
        long sessionGeneration,
        MiniTakeId takeId,
        CancellationToken cancellationToken);
    ValueTask<RecordingArtifactBundle> StopAsync(
        RecordingOutputOperation operation,
        CancellationToken cancellationToken);
}
