using CallaVia.Studio.Domain.Audio;

namespace CallaVia.Studio.Domain.Project;

/// <summary>
/// A fully validated project-owned slide collection prepared for one atomic presentation.
/// </summary>
public sealed record ProjectSlideReplacement(
    Project Project,
    IReadOnlyList<Scene> Scenes,
    Guid? ActiveSceneId,
    AudioRoutingConfiguration? AudioRouting = null,
    Action<bool>? ValidateBeforeCommit = null,
    string? TeleprompterText = null);
