/*
 * Declares Mini scenario file preparation. PrepareAsync takes a descriptor and a route and returns
 * a result. Two enums carry aliases: Ready equals Prepared and Txt equals TxtImport.
 */
namespace CallaVia.Studio.Services.Mini.Scenarios.Desktop;

internal interface IMiniScenarioFilePreparation
{
    ValueTask<MiniScenarioFilePreparationResult> PrepareAsync(
        MiniScenarioFileDescriptor descriptor,
        MiniScenarioFileRoute route,
        CancellationToken cancellationToken);
}

internal enum MiniScenarioFilePreparationStatus
{
    Prepared,
    Cancelled,
    Rejected,
    Ready = Prepared,
}

internal enum MiniScenarioFileRoute
{
    TxtImport,
    Attachment,
    Txt = TxtImport,
}

/// <summary>
/// This enum has the same member names as MiniScenarioFileRoute but is a separate type, so
/// converting between the two needs an explicit mapping.
/// </summary>
internal enum MiniScenarioMaterialCandidateKind
{
    TxtImport,
    Attachment,
}

internal enum MiniScenarioMaterialCommitStatus
{
    Accepted,
    Cancelled,
    ConfirmationRequired,
    Rejected,
}

internal enum MiniScenarioMaterialErrorCode
{
    None,
    Cancelled,
    UnsupportedType,
    Duplicate,
    SourceDisappeared,
    ReadFailed,
    Oversized,
    ConfirmationRequired,
    InvalidCandidate,
    OpaqueFormat,
}
