/*
 * Pairs an undo/redo command with the slide ids it touches, a changed flag and any motion
 * findings, so callers can apply or report a document mutation as one plan. The exception type
 * rejects a mutation by carrying structured findings and putting them as JSON in its message, so
 * an MCP client sees machine-readable errors.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Text.Json;
using Avalonia;
using CallaVia.Studio.Commands;
using CallaVia.Studio.Domain.Animations;
using CallaVia.Studio.Domain.Project;
using CallaVia.Studio.Domain.Slides;
using CallaVia.Studio.Domain.Slides.Motion;
using CallaVia.Studio.Effects;
using CallaVia.Studio.Engine.Rendering;
using CallaVia.Studio.Mcp;
using CallaVia.Studio.Services;
using CallaVia.Studio.ViewModels;

namespace CallaVia.Studio.Services.Mcp;

internal sealed record McpDocumentMutationPlan(
    IUndoRedoCommand Command,
    Guid[] SlideIds,
    bool Changed = true)
{
    /// <summary>
    /// Empty unless the builder of the plan sets findings through the initializer.
    /// </summary>
    public ImmutableArray<MotionFinding> Findings { get; init; } = ImmutableArray<MotionFinding>.Empty;
}

internal sealed class McpDocumentMutationRejectedException : ModelContextProtocol.McpException
{
    /// <summary>
    /// Web defaults give camelCase names, so the message reads as an object with a "findings"
    /// array.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Wraps a single error-severity finding whose repair hint repeats the expected value.
    /// </summary>
    public McpDocumentMutationRejectedException(
        string code,
        string path,
        string expected,
        string actual)
        : this([new MotionFinding(
            code, "error", path, "Document mutation rejected", expected, actual,
            $"Read the current document context and repair the request: {expected}.")])
    {
    }

    public McpDocumentMutationRejectedException(IReadOnlyList<MotionFinding> findings)
        : base(JsonSerializer.Serialize(new { findings }, JsonOptions))
    {
        // The message holds the serialized text, and this list is kept for callers that inspect
        // findings directly.
        Findings = findings;
    }

    public IReadOnlyList<MotionFinding> Findings { get; }
}
