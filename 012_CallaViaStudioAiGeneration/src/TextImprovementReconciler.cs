#nullable enable

using System;
using System.Collections.Generic;
using System.Text;
using CallaVia.Studio.Domain.Elements;

namespace CallaVia.Studio.Ai.Generation;

/// <summary>
/// Pure, deterministic post-processing for a model's Improve Text answer. Kept free of I/O.
///
/// <para>
/// The model edits sentence text only and never returns positions — this is where those
/// positions come from instead.
/// </para>
/// </summary>
public static class TextImprovementReconciler
{
    /// <summary>
    /// Distributes <paramref name="improved"/> back onto <paramref name="original"/>'s runs one for
    /// one, preserving everything about each run but its text. Returns
    /// <see langword="null"/> when the two counts disagree. An empty improved entry keeps the
    /// original text.
    /// </summary>
    /// <remarks>
    /// Leading/trailing whitespace ON EACH INPUT sentence is restored from the ORIGINAL sentence
    /// on either side of the improved core, rather than trusting the model to reproduce it. If the
    /// model returned nothing but whitespace, the original is returned unchanged.
    /// </remarks>
    public static IReadOnlyList<TextRun>? ReconcileRuns(
        IReadOnlyList<TextRun> original,
        IReadOnlyList<string> improved)
    {
        ArgumentNullException.ThrowIfNull(original);
        ArgumentNullException.ThrowIfNull(improved);
        // A count mismatch means runs and sentences cannot be paired one for one, so the caller
        // gets null instead of a partial mapping.
        if (improved.Count != original.Count)
            return null;

        var result = new List<TextRun>(original.Count);
        for (int i = 0; i < original.Count; i++)
        {
            string oldText = original[i].Text;
            string newText = improved[i];
            // Null or empty means the model left this sentence out, so the original run text is
            // kept as is.
            if (string.IsNullOrEmpty(newText))
            {
                newText = oldText;
            }
            else
            {
                newText = RestoreBoundaryWhitespace(oldText, newText);
            }

            // The with-expression copies every other run property, so only the text changes.
            result.Add(original[i] with { Text = newText });
        }

        return result;
    }

    /// <summary>
    /// Keeps <paramref name="improved"/>'s internal characters but substitutes
    /// <paramref name="original"/>'s exact leading/trailing whitespace runs in place of whatever
    /// the model returned at either edge.
    /// </summary>
    private static string RestoreBoundaryWhitespace(string original, string improved)
    {
        int oldLead = LeadingWhitespaceLength(original);
        // An all-whitespace original has no core to replace; going on would count its whitespace
        // twice as both lead and trail.
        if (oldLead == original.Length)
            return original; // original is all whitespace — whatever the model said is irrelevant

        int oldTrail = TrailingWhitespaceLength(original);
        int newLead = LeadingWhitespaceLength(improved);
        // Checked before the trail so lead and trail never overlap and innerLength stays
        // non-negative.
        if (newLead == improved.Length)
            return original; // model returned nothing but whitespace where the original had text

        int newTrail = TrailingWhitespaceLength(improved);
        int innerLength = improved.Length - newLead - newTrail;

        // Example: original " Hi there\n" and improved "Hello there " give " Hello there\n": the
        // edges come from the original, the core from the model.
        return string.Concat(
            original.AsSpan(0, oldLead),
            improved.AsSpan(newLead, innerLength),
            original.AsSpan(original.Length - oldTrail));
    }

    private static int LeadingWhitespaceLength(string s)
    {
        int i = 0;
        while (i < s.Length && char.IsWhiteSpace(s[i]))
            i++;
        return i;
    }

    private static int TrailingWhitespaceLength(string s)
    {
        int i = 0;
        // Stops at the string length, so an all-whitespace string gives a trail equal to its
        // length, as the lead does.
        while (i < s.Length && char.IsWhiteSpace(s[s.Length - 1 - i]))
            i++;
        return i;
    }

    /// <summary>
    /// Collapses <paramref name="improved"/> into the single replacement string a non-RichText
    /// clip stores, joined with no synthetic separator.
    /// </summary>
    public static string ReconcilePlain(IReadOnlyList<string> improved)
    {
        ArgumentNullException.ThrowIfNull(improved);
        var sb = new StringBuilder();
        // Chunks are joined exactly as given, so any spacing between sentences has to be inside
        // the chunks themselves.
        foreach (string chunk in improved)
            sb.Append(chunk);
        return sb.ToString();
    }
}
