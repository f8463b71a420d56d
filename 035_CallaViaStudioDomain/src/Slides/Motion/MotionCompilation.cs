/*
 * Holds the result of compiling motion scenes: the scenes, findings, optional deck info and asset
 * bindings. JSON leaves the scenes out and gives the other parts fixed names.
 */
using System.Collections.Immutable;
using System.Text.Json.Serialization;
using CallaVia.Studio.Domain.Project;

namespace CallaVia.Studio.Domain.Slides.Motion;

public sealed record MotionCompilation(
    ImmutableArray<Scene> Scenes,
    ImmutableArray<MotionFinding> Findings,
    MotionDeckInfo? Deck = null)
{
    [JsonIgnore]
    public ImmutableArray<Scene> Scenes { get; init; } = Scenes;

    [JsonPropertyName("findings")]
    public ImmutableArray<MotionFinding> Findings { get; init; } = Findings;

    [JsonPropertyName("deck")]
    public MotionDeckInfo? Deck { get; init; } = Deck;

    [JsonPropertyName("assets")]
    public ImmutableArray<MotionAssetBinding> Assets { get; init; } = [];

    /// <summary>
    /// Success needs at least one scene and no finding whose severity is exactly "error". A default
    /// array counts as empty, and warnings never block success.
    /// </summary>
    public bool Success => !Scenes.IsDefaultOrEmpty &&
        !Findings.Any(static finding => string.Equals(finding.Severity, "error", StringComparison.Ordinal));
}
