#nullable enable

namespace CallaVia.Studio.Ai.Generation;

/// <summary>
/// Caller-controllable knobs for one run.
/// </summary>
public sealed record StudyMaterialsOptions(
    StudyMaterialDetail Detail = StudyMaterialDetail.Standard);
