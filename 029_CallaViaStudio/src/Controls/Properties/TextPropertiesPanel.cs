/*
 * Keeps a text element's property editors in step with its TextProperties, and routes edits either
 * through an active rich-text draft session or straight to the properties. Focusing the editor or
 * an editing request begins a draft through the project's text-editing coordinator and attaches it
 * to TextEditBox, and Escape cancels that draft. MutateProperties and FormatSelection end with
 * SynchronizeEditors, which reads domain values back into the controls. SyncLayoutFromDomain holds
 * _updatingLayout set while it writes its controls. Selection-dependent values come from the draft
 * selection in one case and otherwise from the text box range, and they report when runs differ.
 */
using CallaVia.Studio.Domain.Elements;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Microsoft.Extensions.DependencyInjection;
using SkiaSharp;
using System.Globalization;
using System.Collections.ObjectModel;
using CallaVia.Studio.Localization;
using CallaVia.Studio.Services;
using CallaVia.Studio.Services.Notifications;

namespace CallaVia.Studio.Controls.Properties;

/// <summary>
/// Properties panel for Text elements with rich text formatting support.
/// </summary>
public partial class TextPropertiesPanel : UserControl
{
    private ColorPicker? _colorPicker;
    private ColorPicker? _backgroundColorPicker;
    private bool _updatingColor;
    private bool _updatingBackgroundColor;
    private CheckBox? _shrinkToFitCheck;
    private bool _updatingShrink;
    private bool _isAttached;
    private TextProperties? _subscribedProperties;
    private readonly ObservableCollection<string> _fontNames = new();
    private readonly HashSet<string> _systemFontNames = new(StringComparer.OrdinalIgnoreCase);
    private bool _updatingFont;
    private bool _updatingSlant;
    private bool _updatingMetrics;
    private bool _updatingLayout;
    /// <summary>
    /// SynchronizeEditors stops this timer before its full resync, so no pending tick follows it.
    /// </summary>
    private readonly DispatcherTimer _selectionSettledTimer = new()
    {
        Interval = TimeSpan.FromMilliseconds(120)
    };

    internal bool IsSelectionRefreshPending => _selectionSettledTimer.IsEnabled;

    private ElementPropertiesViewModel? Context => this.FindAncestorOfType<ElementPropertiesPanel>()?.DataContext as ElementPropertiesViewModel;
    private RichTextDraftSession? ActiveDraft
    {
        get
        {
            var draft = Context?.Project?.TextEditing?.Active;
            // A draft counts only if it edits this exact Props instance, so a draft for another
            // element is ignored.
            return draft is not null && ReferenceEquals(draft.Properties, Props) ? draft : null;
        }
    }

    private void AttachEditorSession()
    {
        if (ActiveDraft is { } draft) this.FindControl<RichTextBox>("TextEditBox")!.AttachEditingSession(draft);
    }
    private void OnEditorGotFocus(object? sender, RoutedEventArgs e) => EnsureEditorSession(sender);
    private void OnEditingRequested(object? sender, EventArgs e) => EnsureEditorSession(sender);
    private void EnsureEditorSession(object? sender)
    {
        // Returns without doing anything unless the sender is a RichTextBox, exactly one element
        // is selected, a coordinator exists, and the properties do not need a replacement font.
        if (sender is not RichTextBox editor
            || Context is not { HasSingleElement: true, SelectedElement: { } element, Project: { TextEditing: { } coordinator } project }
            || (Props?.RequiresReplacementFont ?? false)) return;
        try
        {
            // This is checked before Begin and the selection is captured before attaching, because
            // only a newly started session takes the text box's current selection; an existing
            // session keeps its own.
            bool hadMatchingSession = ReferenceEquals(coordinator.Active?.Source, element);
            int selectionStart = editor.SelectionStart, selectionEnd = editor.SelectionEnd;
            var draft = coordinator.Begin(element, project.CurrentScene);
            Context.RefreshEditingProperties();
            editor.AttachEditingSession(draft);
            if (!hadMatchingSession) draft.Selection.SetSelection(selectionStart, selectionEnd);
            editor.SetCurrentValue(TextBox.IsReadOnlyProperty, false);
        }
        catch (Exception exception)
        {
            // On failure the editor becomes read-only, and a localized error is shown when the
            // app's service provider is available.
            Engine.Diagnostics.DiagnosticsLogger.Error("RichTextEditing", exception);
            editor.SetCurrentValue(TextBox.IsReadOnlyProperty, true);
            var services = App.Services;
            if (services is null) return;
            services.GetService<INotificationService>()?.ShowError(
                LocalizationManager.Instance.Get("Text"), LocalizationManager.Instance.Get("RichTextCommitFailed"));
        }
    }
    private void OnEditorKeyDown(object? sender, KeyEventArgs e)
    {
        // Escape is consumed only while a draft for these properties is active; marking it handled
        // stops further routing.
        if (e.Key != Key.Escape || ActiveDraft is null) return;
        Context!.Project!.TextEditing.Cancel();
        e.Handled = true;
    }

    private void MutateProperties(Action<TextProperties> mutation)
    {
        if (Props is not { } properties) return;
        // With a draft, the mutation applies to the session's Properties rather than the element's
        // own instance.
        if (ActiveDraft is { } draft) draft.Edit(session => mutation(session.Properties), false);
        else mutation(properties);
        SynchronizeEditors();
    }
    private void SynchronizeEditors()
    {
        _selectionSettledTimer.Stop();
        SyncChoiceStatesFromDomain();
        SyncFontFromDomain();
        SyncMetricsFromDomain();
        SyncLayoutFromDomain();
        SyncShrinkFromDomain();
        // The color pickers are refreshed only while the panel is attached.
        if (_isAttached)
        {
            SyncColorFromDomain();
            SyncBackgroundColorFromDomain();
        }
    }
    private void SyncLayoutFromDomain()
    {
        if (Props is not { } properties) return;
        _updatingLayout = true;
        try
        {
            this.FindControl<ComboBox>("ScrollbarModeEditor")!.SelectedIndex = properties.ScrollbarMode;
            this.FindControl<NumericUpDown>("LineSpacingEditor")!.Value = (decimal)properties.LineSpacing;
            // A run without its own letter spacing falls back to the element value; a mixed
            // selection shows an em dash, and otherwise 1.5 is shown as "1.50 px" in invariant
            // culture.
            var letterSpacing = SelectedValue(run => run.LetterSpacing ?? properties.LetterSpacing, properties.LetterSpacing);
            this.FindControl<Slider>("LetterSpacingEditor")!.Value = letterSpacing.Value;
            this.FindControl<Label>("LetterSpacingValue")!.Content = letterSpacing.IsMixed
                ? "—" : letterSpacing.Value.ToString("F2", CultureInfo.InvariantCulture) + " px";
            this.FindControl<ToggleSwitch>("UseCustomLineHeightEditor")!.IsChecked = properties.UseCustomLineHeight;
            this.FindControl<Slider>("LineHeightEditor")!.Value = properties.CustomLineHeightFactor;
            this.FindControl<CheckBox>("WrapEditor")!.IsChecked = properties.WrapEnabled;
        }
        finally { _updatingLayout = false; }
    }
    /// <summary>
    /// Orders a backward selection and clamps it to the text, e.g. start 8, end 3 with text length
    /// 5 gives (3, 2).
    /// </summary>
    private (int Start, int Length) SelectedRange
    {
        get
        {
            var editor = this.FindControl<TextBox>("TextEditBox")!;
            int start = Math.Min(editor.SelectionStart, editor.SelectionEnd);
            int end = Math.Max(editor.SelectionStart, editor.SelectionEnd);
            int length = Props?.Text.Length ?? 0;
            start = Math.Clamp(start, 0, length);
            return (start, Math.Clamp(end, start, length) - start);
        }
    }
    private MixedValue<T> SelectedValue<T>(Func<TextRun, T> selector, T baseValue)
    {
        // With an active draft whose text is empty, the draft selection supplies the value;
        // without this branch, the empty-text check below would return the base value.
        if (ActiveDraft is { Properties.Text: "" } draft)
            return draft.Selection.GetSelectionValue(selector);
        var (start, length) = SelectedRange;
        if (Props is not { } props || props.Text.Length == 0) return (baseValue, false);
        // An empty selection reads the whole text, e.g. a caret at 4 in 10 characters reads range
        // (0, 10).
        return props.GetRangeValue(length > 0 ? start : 0, length > 0 ? length : props.Text.Length, selector);
    }
    private bool? SelectedFlag(Func<TextRun, bool> selector, bool baseValue)
    {
        var value = SelectedValue(selector, baseValue);
        // A mixed value becomes null, giving a three-state result.
        return value.IsMixed ? null : value.Value;
    }
    /// <summary>
    /// Returns true when formatting was attempted, and false when there is nothing to format: no
    /// properties, a replacement font is required, or the text is empty.
    /// </summary>
    private bool FormatSelection(Func<TextRun, TextRun> format)
    {
        if (ActiveDraft is not null)
        {
            try { this.FindControl<RichTextBox>("TextEditBox")!.FormatSelection(format, true); }
            catch (ArgumentException) { ShowFormattingLimit(); }
            SynchronizeEditors();
            return true;
        }
        var (start, length) = SelectedRange;
        if (Props is not { } properties || properties.RequiresReplacementFont || properties.Text.Length == 0) return false;
        // With no selection, the format applies to the whole text.
        if (length == 0) { length = properties.Text.Length; start = 0; }
        try { properties.FormatRange(start, length, format); }
        catch (ArgumentException) { ShowFormattingLimit(); }
        SynchronizeEditors();
        return true;
    }
}
