#nullable enable

namespace CallaVia.Studio.Ai.Generation;

/// <summary>
/// Progress report pushed by a generator while it runs. UI-agnostic.
/// </summary>
public sealed record GenerationProgress(
    GenerationPhase Phase,
    int Completed,
    int Total,
    string? Detail = null);
