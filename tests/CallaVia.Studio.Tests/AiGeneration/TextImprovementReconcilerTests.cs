/*
 * Checks TextImprovementReconciler on formatted runs, where each answer replaces its run's text
 * but the run keeps its formatting and edge whitespace, and where a count mismatch gives null;
 * ReconcilePlain joins its pieces as given.
 */
using CallaVia.Studio.Ai.Generation;
using CallaVia.Studio.Domain.Elements;
using Xunit;

namespace CallaVia.Studio.Tests.AiGeneration;

public class TextImprovementReconcilerTests
{
    [Fact]
    public void ImprovedSentencesLandOnTheirRunsWithTheOriginalEdgeWhitespace()
    {
        // The first run's edges are a leading space and a trailing newline, and the answer's own
        // trailing space is dropped, so the result is " Hello there\n" and the run is still bold.
        TextRun[] runs = [new(" Hi there\n", Bold: true), new("second one. "), new("third")];

        var result = TextImprovementReconciler.ReconcileRuns(runs, ["Hello there ", "", "  \t"]);

        Assert.NotNull(result);
        Assert.Equal(new TextRun(" Hello there\n", Bold: true), result[0]);
        // An empty answer and a whitespace-only answer both keep the original sentence.
        Assert.Equal("second one. ", result[1].Text);
        Assert.Equal("third", result[2].Text);
        Assert.Equal("Hello there.", TextImprovementReconciler.ReconcilePlain(["Hello", " there", "."]));
    }

    [Fact]
    public void ACountMismatchIsReportedAsNull()
    {
        TextRun[] runs = [new("One."), new(" Two.")];

        Assert.Null(TextImprovementReconciler.ReconcileRuns(runs, ["One and two."]));
    }
}
