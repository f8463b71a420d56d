using System.Collections.Immutable;

namespace CallaVia.Studio.Services.Mini.Scenarios.Desktop;

/// <summary>
/// The desktop path of a picked file into the scenario editor: a .txt goes the text-import route,
/// anything else the attachment route; the prepared material is then committed against the
/// materials already accepted.
/// </summary>
internal sealed class MiniScenarioMaterialFlow(IMiniScenarioFilePreparation preparation)
{
    private readonly IMiniScenarioFilePreparation _preparation = preparation ?? throw new ArgumentNullException(nameof(preparation));

    internal async Task<MiniScenarioFilePreparationResult> PrepareAsync(MiniScenarioFileDescriptor file, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(file);
        var route = MiniScenarioFileRoutePolicy.NormalizeExtension(file.Extension) == ".txt"
            ? MiniScenarioFileRoute.Txt
            : MiniScenarioFileRoute.Attachment;
        return await _preparation.PrepareAsync(file, route, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// A text import replaces a non-empty draft only once the user confirmed it; an attachment
    /// whose bytes (SHA-256) are already attached is a duplicate. Cancelled and rejected
    /// preparations leave the materials as they are.
    /// </summary>
    internal MiniScenarioMaterialCommitResult Commit(
        IReadOnlyList<MiniScenarioAttachmentMaterialCandidate> accepted,
        MiniScenarioFilePreparationResult preparation,
        bool hasNonEmptyDraft,
        bool txtReplacementConfirmed)
    {
        ArgumentNullException.ThrowIfNull(accepted);
        ArgumentNullException.ThrowIfNull(preparation);
        var current = accepted.ToImmutableArray();
        return preparation switch
        {
            { Status: MiniScenarioFilePreparationStatus.Cancelled } =>
                new(MiniScenarioMaterialCommitStatus.Cancelled, MiniScenarioMaterialErrorCode.Cancelled, current),
            { Status: MiniScenarioFilePreparationStatus.Rejected } =>
                new(MiniScenarioMaterialCommitStatus.Rejected, preparation.ErrorCode, current),
            { Candidate: MiniScenarioTxtMaterialCandidate text } when hasNonEmptyDraft && !txtReplacementConfirmed =>
                new(MiniScenarioMaterialCommitStatus.ConfirmationRequired, MiniScenarioMaterialErrorCode.ConfirmationRequired, current),
            { Candidate: MiniScenarioTxtMaterialCandidate text } =>
                new(MiniScenarioMaterialCommitStatus.Accepted, MiniScenarioMaterialErrorCode.None, current, text),
            { Candidate: MiniScenarioAttachmentMaterialCandidate attachment }
                when current.Any(material => StringComparer.Ordinal.Equals(material.Sha256, attachment.Sha256)) =>
                new(MiniScenarioMaterialCommitStatus.Rejected, MiniScenarioMaterialErrorCode.Duplicate, current),
            { Candidate: MiniScenarioAttachmentMaterialCandidate attachment } =>
                new(MiniScenarioMaterialCommitStatus.Accepted, MiniScenarioMaterialErrorCode.None, current.Add(attachment)),
            _ => new(MiniScenarioMaterialCommitStatus.Rejected, MiniScenarioMaterialErrorCode.InvalidCandidate, current),
        };
    }
}
