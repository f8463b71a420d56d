using CallaVia.Studio.Ai.Generation;
using CallaVia.Studio.Domain.Elements;

namespace CallaVia.Studio.Services.AiText;

/// <summary>Outcome of one improve-text call: the improved runs, or the status that stopped it.</summary>
public sealed record TextImprovementResult(TextImprovementStatus Status, IReadOnlyList<TextRun> Runs)
{
    public bool IsImproved => Status == TextImprovementStatus.Improved;

    public static TextImprovementResult Fail(TextImprovementStatus status) => new(status, []);
}

/// <summary>The segments sent for improvement; rich text sends one segment per run.</summary>
internal sealed record TextImprovementRequest(IReadOnlyList<TextRun> Segments, bool IsRich);
