/*
 * Tests how RichTextEditingCoordinator keeps text edits in a draft with its own undo steps and
 * writes them to the UndoRedoManager as one entry on commit. It also tests how
 * RichTextClipboardTransfer carries runs and paragraph list types and how it reads a damaged
 * payload. Type puts the caret at the end of the text and inserts there, with mergeTyping off, so
 * each call is its own draft step. Begin, Commit, Cancel and Undo are called on the coordinator,
 * and the draft Begin returns is the one being edited.
 */
using CallaVia.Studio.Domain;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Services;
using Xunit;

namespace CallaVia.Studio.Tests.App;

public class RichTextEditingTests
{
    private static SceneElement TextElement(string text) =>
        new("text-1", ElementType.Text, new Rect2D(0, 0, 200, 50), new TextProperties { Text = text });

    private static void Type(RichTextDraftSession draft, string text) =>
        draft.Edit(session =>
        {
            session.SetSelection(session.Properties.Text.Length, session.Properties.Text.Length);
            session.ReplaceSelection(text);
        }, mergeTyping: false);

    [Fact]
    public void CommitRecordsWholeEditAsOneDocumentEntry()
    {
        var history = new UndoRedoManager();
        var coordinator = new RichTextEditingCoordinator(history);
        var element = TextElement("Hello");

        var draft = coordinator.Begin(element, null);
        Type(draft, " big");
        Type(draft, " world");
        Assert.True(coordinator.CanUndo);
        // While the draft is open, its steps can be undone through the coordinator, but the
        // document history is still empty.
        Assert.Equal(0, history.UndoCount);

        coordinator.Commit();

        Assert.Null(coordinator.Active);
        Assert.True(draft.IsClosed);
        // The two typed pieces become one history entry, and one Undo brings back the text from
        // before Begin.
        Assert.Equal(1, history.UndoCount);
        Assert.Equal("Hello big world", ((TextProperties)element.Properties).Text);
        history.Undo();
        Assert.Equal("Hello", ((TextProperties)element.Properties).Text);
    }

    [Fact]
    public void UndoInsideDraftStepsBackOnlyTheDraft()
    {
        var history = new UndoRedoManager();
        var coordinator = new RichTextEditingCoordinator(history);
        var element = TextElement("Hi");
        var draft = coordinator.Begin(element, null);
        Type(draft, "!");
        Type(draft, "?");

        // Draft undo removes only the last typed step, taking "Hi!?" back to "Hi!". It leaves a
        // redo step and the history stays empty.
        coordinator.Undo();

        Assert.Equal("Hi!", ((TextProperties)element.Properties).Text);
        Assert.True(coordinator.CanRedo);
        Assert.Equal(0, history.UndoCount);
    }

    [Fact]
    public void CancelRestoresTextAndLeavesHistoryEmpty()
    {
        var history = new UndoRedoManager();
        var coordinator = new RichTextEditingCoordinator(history);
        var element = TextElement("Keep");
        var draft = coordinator.Begin(element, null);
        Type(draft, " me not");

        // Cancel puts back the text from before Begin and records nothing.
        coordinator.Cancel();

        Assert.Equal("Keep", ((TextProperties)element.Properties).Text);
        Assert.Equal(0, history.UndoCount);
    }

    [Fact]
    public void BeginOnAnotherElementCommitsTheOpenDraftAndUnchangedDraftLeavesNoEntry()
    {
        var history = new UndoRedoManager();
        var coordinator = new RichTextEditingCoordinator(history);
        var first = TextElement("One");
        var second = TextElement("Two");

        var draft = coordinator.Begin(first, null);
        // Begin on the element already being edited returns the same draft.
        Assert.Same(draft, coordinator.Begin(first, null));
        // Moving to another element closes the unchanged first draft without adding a history
        // entry.
        coordinator.Begin(second, null);
        Assert.Equal(0, history.UndoCount);

        Type(coordinator.Active!, "2");
        // Moving again after "2" was typed into the second element adds exactly one entry and
        // keeps that element's new text.
        coordinator.Begin(first, null);
        Assert.Equal(1, history.UndoCount);
        Assert.Equal("Two2", ((TextProperties)second.Properties).Text);
    }

    [Fact]
    public async Task CopiedSelectionPastesBackWithItsFormattingAndLists()
    {
        var properties = new TextProperties();
        properties.SetRuns([new TextRun("Bold", Bold: true), new TextRun(" plain\nsecond")]);
        // Marks every paragraph from 0 to the end of the text with list type 1. The text has two
        // paragraphs, so two list entries are expected back.
        properties.SetParagraphListType(0, properties.Text.Length, 1);

        using var data = RichTextClipboardTransfer.Create(properties, 0, properties.Text.Length);
        var content = await RichTextClipboardTransfer.ReadAsync(data);

        Assert.NotNull(content);
        Assert.Equal("Bold plain\nsecond", content.Text);
        Assert.Null(content.Warning);
        // The bold run reads back as font weight 700.
        Assert.Equal(700, content.Runs![0].FontWeight);
        Assert.Equal([1, 1], content.ParagraphListTypes);
    }

    [Fact]
    public async Task UnreadableRichPayloadFallsBackToPlainTextWithAWarning()
    {
        var item = new Avalonia.Input.DataTransferItem();
        // Bytes that are not valid JSON under the rich format, plus a plain text copy. Reading
        // must fall back to the plain text, with no runs and a warning set.
        item.Set(RichTextClipboardTransfer.RichTextFormat, "{not json"u8.ToArray());
        item.SetText("plain");
        using var data = new Avalonia.Input.DataTransfer();
        data.Add(item);

        var content = await RichTextClipboardTransfer.ReadAsync(data);

        Assert.Equal("plain", content!.Text);
        Assert.Null(content.Runs);
        Assert.NotNull(content.Warning);
    }
}
