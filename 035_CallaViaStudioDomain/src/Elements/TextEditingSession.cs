/*
 * Tracks an anchor/focus selection over a TextProperties text and applies formatting and text
 * edits through it. Each selection is normalized with NormalizeTextRange and keeps its direction,
 * so a backward selection stays backward. Stored marks carry formatting for a collapsed caret, so
 * the next inserted text or a GetSelectionValue query uses them. Edits first call EnsureEditable.
 * RestoreSelection, SetSelection, Format and the run-based ReplaceSelection increment
 * EditingGroup, and every change raises SelectionChanged.
 */
namespace CallaVia.Studio.Domain.Elements;

public sealed class TextEditingSession
{
    private TextRun? _storedMarks;

    public TextProperties Properties { get; }
    public int Anchor { get; private set; }
    public int Focus { get; private set; }
    public long EditingGroup { get; private set; }
    public event EventHandler? SelectionChanged;

    public SelectionState CaptureSelection() => new(Anchor, Focus, _storedMarks);

    public void RestoreSelection(SelectionState state)
    {
        var (index, length) = Properties.NormalizeTextRange(state.Anchor, state.Focus);
        // If NormalizeTextRange gives (2, 3) for anchor 5 and focus 2, Anchor becomes 5 and Focus
        // 2, so the direction is kept.
        Anchor = state.Anchor > state.Focus ? index + length : index;
        Focus = state.Anchor > state.Focus ? index : index + length;
        // Stored marks survive only on a collapsed selection, since a ranged selection takes its
        // formatting from the text.
        _storedMarks = length == 0 ? state.StoredMarks : null;
        EditingGroup++;
        SelectionChanged?.Invoke(this, EventArgs.Empty);
    }

    public readonly record struct SelectionState(int Anchor, int Focus, TextRun? StoredMarks);

    public TextEditingSession(TextProperties properties)
    {
        Properties = properties ?? throw new ArgumentNullException(nameof(properties));
    }

    public void SetSelection(int anchor, int focus)
    {
        var (index, length) = Properties.NormalizeTextRange(anchor, focus);
        var newAnchor = anchor > focus ? index + length : index;
        var newFocus = anchor > focus ? index : index + length;
        // An unchanged selection keeps the stored marks and raises no event.
        if (Anchor == newAnchor && Focus == newFocus) return;
        Anchor = newAnchor;
        Focus = newFocus;
        _storedMarks = null;
        EditingGroup++;
        SelectionChanged?.Invoke(this, EventArgs.Empty);
    }

    public (T? Value, bool Mixed) GetSelectionValue<T>(Func<TextRun, T?> selector)
    {
        ArgumentNullException.ThrowIfNull(selector);
        var (index, length) = Properties.NormalizeTextRange(Anchor, Focus);
        // A collapsed caret with stored marks reports their value, which is never mixed.
        if (length == 0 && _storedMarks is { } marks) return (selector(marks), false);
        return Properties.GetRangeValue(index, length, selector);
    }

    public void Format(Func<TextRun, TextRun> format, bool wholeDocumentWhenEmpty = false)
    {
        ArgumentNullException.ThrowIfNull(format);
        EnsureEditable();
        var (index, length) = Properties.NormalizeTextRange(Anchor, Focus);
        // With nothing selected, the caller can apply the format to the whole text instead of only
        // to the pending marks.
        if (length == 0 && wholeDocumentWhenEmpty) (index, length) = (0, Properties.Text.Length);
        if (length > 0)
        {
            Properties.FormatRange(index, length, format);
            _storedMarks = null;
        }
        else
        {
            // Without stored marks the caret inherits the run just before it, or the first run at
            // position 0, so typing continues the nearby formatting.
            var marks = _storedMarks ?? Properties.GetRunAt(index > 0 ? index - 1 : 0);
            // Text is cleared so the marks hold formatting only.
            _storedMarks = format(marks) with { Text = string.Empty };
        }
        EditingGroup++;
        SelectionChanged?.Invoke(this, EventArgs.Empty);
    }

    public void ReplaceSelection(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        EnsureEditable();
        var (index, length) = Properties.NormalizeTextRange(Anchor, Focus);
        // A range takes its first run's formatting, and a caret takes the preceding character's.
        var marks = _storedMarks ?? Properties.GetRunAt(length > 0 || index == 0 ? index : index - 1);
        Properties.ReplaceTextRange(index, length, text, marks);
        var caret = index + text.Length;
        // The caret is normalized against the new text so it stays within range.
        var normalizedCaret = Properties.NormalizeTextRange(0, caret);
        Anchor = Focus = normalizedCaret.Start + normalizedCaret.Length;
        // Keeps the used formatting, so the next typed text matches it.
        _storedMarks = marks with { Text = string.Empty };
        SelectionChanged?.Invoke(this, EventArgs.Empty);
    }

    private void EnsureEditable()
    {
        if (Properties.RequiresReplacementFont)
            throw new InvalidOperationException("Choose a replacement font before editing PDF text.");
    }

    public void ReplaceSelection(IReadOnlyList<TextRun> runs)
    {
        ReplaceSelection(runs, null);
    }

    public void ReplaceSelection(IReadOnlyList<TextRun> runs, IReadOnlyList<int>? paragraphTypes)
    {
        ReplaceSelection(runs, paragraphTypes, null);
    }

    public void ReplaceSelection(IReadOnlyList<TextRun> runs, IReadOnlyList<int>? paragraphTypes, IReadOnlyList<int>? paragraphLevels)
    {
        ArgumentNullException.ThrowIfNull(runs);
        EnsureEditable();
        var (index, length) = Properties.NormalizeTextRange(Anchor, Focus);
        var textLength = 0;
        // Checked arithmetic throws OverflowException rather than wrapping to a negative caret.
        foreach (var run in runs) textLength = checked(textLength + run.Text.Length);
        Properties.ReplaceRunsRange(index, length, runs, paragraphTypes, paragraphLevels);
        var caret = Properties.NormalizeTextRange(0, index + textLength);
        Anchor = Focus = caret.Start + caret.Length;
        // The last run's formatting becomes the stored marks, and an empty list clears them.
        _storedMarks = runs.Count > 0 ? runs[^1] with { Text = string.Empty } : null;
        EditingGroup++;
        SelectionChanged?.Invoke(this, EventArgs.Empty);
    }
}
