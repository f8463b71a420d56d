using System.Collections.Immutable;

namespace CallaVia.Studio.Services.Mini.Scenarios.Desktop;

/// <summary>A file the user picked: its extension, shown name, and a way to open it for reading.</summary>
internal sealed record MiniScenarioFileDescriptor(
    string Extension,
    string DisplayName,
    Func<CancellationToken, ValueTask<Stream>> OpenReadAsync);

/// <summary>A prepared file: a .txt to import as the scenario text, or an attachment.</summary>
internal abstract record MiniScenarioMaterialCandidate(string DisplayName, string Text)
{
    internal abstract MiniScenarioMaterialCandidateKind Kind { get; }
}

internal sealed record MiniScenarioTxtMaterialCandidate(string DisplayName, string Text)
    : MiniScenarioMaterialCandidate(DisplayName, Text)
{
    internal override MiniScenarioMaterialCandidateKind Kind => MiniScenarioMaterialCandidateKind.TxtImport;
}

/// <summary>An attachment with the size and lowercase SHA-256 of the exact bytes its text came from.</summary>
internal sealed record MiniScenarioAttachmentMaterialCandidate(
    string DisplayName,
    string MediaType,
    long SizeBytes,
    string Sha256,
    string Text,
    bool Truncated) : MiniScenarioMaterialCandidate(DisplayName, Text)
{
    internal override MiniScenarioMaterialCandidateKind Kind => MiniScenarioMaterialCandidateKind.Attachment;
}

internal sealed record MiniScenarioFilePreparationResult(
    MiniScenarioFilePreparationStatus Status,
    MiniScenarioMaterialErrorCode ErrorCode,
    MiniScenarioMaterialCandidate? Candidate)
{
    internal static MiniScenarioFilePreparationResult Prepared(MiniScenarioMaterialCandidate candidate) =>
        new(MiniScenarioFilePreparationStatus.Prepared, MiniScenarioMaterialErrorCode.None,
            candidate ?? throw new ArgumentNullException(nameof(candidate)));

    internal static MiniScenarioFilePreparationResult Cancelled() =>
        new(MiniScenarioFilePreparationStatus.Cancelled, MiniScenarioMaterialErrorCode.Cancelled, null);

    internal static MiniScenarioFilePreparationResult Rejected(MiniScenarioMaterialErrorCode errorCode) =>
        new(MiniScenarioFilePreparationStatus.Rejected, errorCode, null);
}

/// <summary>The outcome of committing a prepared material to the editor's material list.</summary>
internal sealed record MiniScenarioMaterialCommitResult(
    MiniScenarioMaterialCommitStatus Status,
    MiniScenarioMaterialErrorCode ErrorCode,
    ImmutableArray<MiniScenarioAttachmentMaterialCandidate> AcceptedMaterials,
    MiniScenarioTxtMaterialCandidate? TxtImportCandidate = null);

internal static class MiniScenarioFileRoutePolicy
{
    /// <summary>"TXT", ".Txt" and " .txt " all become ".txt"; an empty extension stays empty.</summary>
    internal static string NormalizeExtension(string? extension)
    {
        var trimmed = (extension ?? string.Empty).Trim().ToLowerInvariant();
        return trimmed.Length == 0 || trimmed[0] == '.' ? trimmed : "." + trimmed;
    }
}
