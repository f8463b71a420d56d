/*
 * Holds the outcome of compiling a Slide Spec: the scenes, the anti-slop findings and a message,
 * serialized under lower-case JSON names. Success is derived from the findings rather than stored,
 * and the deconstructor unpacks only the three stored values.
 */
using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using CallaVia.Studio.Domain.Project;
using CallaVia.Studio.Domain.Slides.Validation;

namespace CallaVia.Studio.Domain.Slides.Motion;

/// <summary>The result of compiling a Slide Spec.</summary>
public sealed record SlideSpecCompilation
{
    public SlideSpecCompilation(
        ImmutableArray<Scene> Scenes,
        ImmutableArray<AntiSlopFinding> Findings,
        string Message)
    {
        this.Scenes = Scenes;
        this.Findings = Findings;
        this.Message = Message;
    }

    [JsonPropertyName("scenes")]
    public ImmutableArray<Scene> Scenes { get; init; }

    [JsonPropertyName("findings")]
    public ImmutableArray<AntiSlopFinding> Findings { get; init; }

    [JsonPropertyName("message")]
    public string Message { get; init; }

    /// <summary>
    /// Computed on each read: true unless some finding has severity P0, so lower severities still
    /// count as success and an empty list yields true.
    /// </summary>
    [JsonPropertyName("success")]
    public bool Success => Findings.All(finding =>
        finding.Severity != AntiSlopSeverity.P0);

    public void Deconstruct(
        out ImmutableArray<Scene> Scenes,
        out ImmutableArray<AntiSlopFinding> Findings,
        out string Message)
    {
        Scenes = this.Scenes;
        Findings = this.Findings;
        Message = this.Message;
    }
}
