/*
 * Immutable records shaping a motion inspection response: sampled moments, per-element geometry
 * and visibility, findings, and a list of unassessed aspects.
 */
using System.Collections.Immutable;
using CallaVia.Studio.Domain.Slides;
using CallaVia.Studio.Domain.Slides.Motion;

namespace CallaVia.Studio.Mcp;

/// <summary>MCP-specific response overlays kept outside transport-neutral Core/Domain models.</summary>
public sealed record McpMotionInspection(
    ImmutableArray<McpMotionInspectionSample> Samples,
    ImmutableArray<McpMotionElementInspection> Elements,
    ImmutableArray<MotionFinding> Findings,
    ImmutableArray<string> UnassessedAspects);

/// <summary>
/// One sampled moment, placed by TimeMs and Phase within a scene, with the canvas size stated
/// alongside.
/// </summary>
public sealed record McpMotionInspectionSample(
    string Role,
    Guid SceneId,
    double TimeMs,
    string Phase,
    int ReleasedClickOrdinal,
    double CanvasWidth,
    double CanvasHeight,
    string Scope,
    string Units);

/// <summary>
/// Rectangle given by origin and size, used for each element's three bounds.
/// </summary>
public sealed record McpMotionInspectionRect(double X, double Y, double Width, double Height);

/// <summary>
/// ContentEvidence is optional and defaults to null, so callers may leave it out as the last
/// positional argument.
/// </summary>
public sealed record McpMotionElementInspection(
    string Role,
    Guid SceneId,
    string ElementId,
    string ElementType,
    McpMotionInspectionRect SourceBounds,
    McpMotionInspectionRect ResolvedBounds,
    McpMotionInspectionRect TransformedViewportBounds,
    double Rotation,
    double Opacity,
    bool Visible,
    bool PotentialOffCanvas,
    McpMotionTextInspection Text,
    MotionContentEvidenceInspection? ContentEvidence = null);
