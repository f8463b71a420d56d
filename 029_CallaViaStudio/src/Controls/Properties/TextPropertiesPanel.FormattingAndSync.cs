/*
 * Applies text formatting from the properties panel and keeps the panel's controls in step with
 * the text properties model. Most run-level handlers first try FormatSelection on the selected
 * runs and fall back to MutateProperties on the whole element when it returns false, then call the
 * Sync methods to refresh controls. Each Sync method raises an _updating flag while writing a
 * control, so that control's change handler returns early instead of writing the value back.
 * Attach, detach and data-context changes keep at most one PropertyChanged subscription on the
 * current Props. OnPropertiesChanged maps each changed property name to the Sync methods that read
 * it.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Project;
using CallaVia.Studio.Engine.Rendering;
using CallaVia.Studio.Services.AiText;
using CallaVia.Studio.ViewModels;
using CallaVia.Studio.ViewModels.Project;

namespace CallaVia.Studio.Controls.Properties;

public partial class TextPropertiesPanel : UserControl
{
    private void OnFontSlantSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Returns early in three cases: while SyncChoiceStatesFromDomain is setting the index,
        // when the properties require a replacement font, and when the index is outside 0–2, such
        // as the -1 shown for a mixed selection.
        if (_updatingSlant || Props is not { RequiresReplacementFont: false } properties
            || sender is not ComboBox { SelectedIndex: >= 0 and <= 2 } combo)
            return;

        // The cast relies on the combo items being in the same order as the numeric TextFontSlant
        // values.
        var slant = (TextFontSlant)combo.SelectedIndex;
        // Choosing the slant the whole selection already has does nothing, so no needless edit is
        // made.
        var (current, mixed) = SelectedValue(run => run.ResolveSlant(properties.FontSlant),
            properties.FontSlant);
        if (!mixed && current == slant)
            return;

        // The run's italic fields are cleared along with the new slant. When FormatSelection
        // reports that it formatted nothing, the element-wide FontSlant is set instead.
        if (!FormatSelection(run => run with
        {
            FontSlant = slant,
            Italic = false,
            ItalicOverride = null,
        }))
        {
            MutateProperties(p =>
            {
                p.FontSlant = slant;
            });
        }

        SyncChoiceStatesFromDomain();
    }

    private void OnToggleUnderline(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Run formatting is used while a draft editing session exists or the text is non-empty.
        // Otherwise the element-level flag is toggled.
        if (Props != null && (ActiveDraft != null || Props.Text.Length > 0))
        {
            // SelectedFlag gives null for a mixed selection, and GetValueOrDefault makes that
            // false. So a partly underlined selection becomes fully underlined.
            var underline = !SelectedFlag(run => run.ResolveUnderline(Props.IsUnderline), Props.IsUnderline).GetValueOrDefault();
            // FormatSelection's result is ignored here, so this branch has no element-level
            // fallback.
            FormatSelection(run => run with
            {
                UnderlineOverride = underline,
                Underline = underline,
            });
        }
        else
            MutateProperties(p => p.ToggleUnderline());

        SyncChoiceStatesFromDomain();
    }

    private void OnToggleStrikethrough(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (Props != null && (ActiveDraft != null || Props.Text.Length > 0))
        {
            // Same rule as underline: a mixed selection resolves to false and is turned fully on.
            var strike = !SelectedFlag(run => run.ResolveStrikethrough(Props.IsStrikethrough), Props.IsStrikethrough).GetValueOrDefault();
            FormatSelection(run => run with { Strikethrough = strike });
        }
        else
            MutateProperties(p => p.IsStrikethrough = !p.IsStrikethrough);

        SyncChoiceStatesFromDomain();
    }

    private void SetListType(int listType)
    {
        // List types are set per paragraph over the selected range through the element model, not
        // through runs.
        var (start, length) = SelectedRange;
        MutateProperties(p => p.SetParagraphListType(start, length, listType));
        SyncChoiceStatesFromDomain();
    }

    private void OnClearFormatting(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Each selected run is rebuilt holding only its text, so all of its per-run overrides are
        // dropped.
        FormatSelection(run => new TextRun(run.Text));
    }

    private void SetHAlign(int hAlign)
    {
        MutateProperties(p => p.HAlign = hAlign);
        SyncChoiceStatesFromDomain();
    }

    private void SetVAlign(int vAlign)
    {
        MutateProperties(p => p.VAlign = vAlign);
        SyncChoiceStatesFromDomain();
    }

    private void SyncShrinkFromDomain()
    {
        // The check box field can be null, so the method does nothing in that case.
        if (_shrinkToFitCheck == null)
            return;
        // Raising the flag keeps OnShrinkToFitChanged from treating this programmatic write as a
        // user edit.
        _updatingShrink = true;
        // Null Props, or any AutoFit value other than Shrink, leaves the box unchecked.
        _shrinkToFitCheck.IsChecked = Props?.AutoFit == TextAutoFit.Shrink;
        _updatingShrink = false;
    }

    private void OnShrinkToFitChanged(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (_updatingShrink || Props == null)
            return;
        // Unchecking always writes None, whatever non-shrink mode the element had before.
        MutateProperties(p => p.AutoFit = _shrinkToFitCheck?.IsChecked == true
            ? TextAutoFit.Shrink
            : TextAutoFit.None);
    }

    private void SyncColorFromDomain()
    {
        if (_colorPicker == null || Props == null)
            return;
        _updatingColor = true;
        var baseColor = Color.FromArgb(Props.ColorA, Props.ColorR, Props.ColorG, Props.ColorB);
        // Runs without a parseable color resolve to the element color. Mixed becomes true when the
        // selected runs differ, and that shows the mixed label.
        var color = SelectedValue(run => ResolveRunColor(run, baseColor), baseColor);
        _colorPicker.Color = color.Value;
        this.FindControl<TextBlock>("MixedTextColorLabel")!.IsVisible = color.Mixed;
        _updatingColor = false;
    }

    private static Color ResolveRunColor(TextRun run, Color baseColor)
    {
        var hex = run.ColorHex;
        // TextRun stores RRGGBBAA while Avalonia parses AARRGGBB.
        if (hex is { Length: 9 } && hex[0] == '#')
            hex = "#" + hex[7..] + hex[1..7];
        return !string.IsNullOrWhiteSpace(hex) && Color.TryParse(hex, out var color)
            ? color
            : baseColor;
    }

    private void OnColorPickerChanged(object? sender, ColorChangedEventArgs e)
    {
        if (_updatingColor || Props == null)
            return;
        var color = e.NewColor;
        if (!FormatSelection(run => run with
        {
            ColorHex = $"#{color.R:X2}{color.G:X2}{color.B:X2}{color.A:X2}",
        }))
            MutateProperties(p => p.SetColor(color.R, color.G, color.B, color.A));
    }

    private void SyncBackgroundColorFromDomain()
    {
        if (_backgroundColorPicker == null || Props == null)
            return;
        _updatingBackgroundColor = true;
        // Background color is element-wide only, with no per-run or mixed handling.
        _backgroundColorPicker.Color = Color.FromArgb(Props.BackgroundColorA, Props.BackgroundColorR, Props.BackgroundColorG, Props.BackgroundColorB);
        _updatingBackgroundColor = false;
    }

    private void OnBackgroundColorPickerChanged(object? sender, ColorChangedEventArgs e)
    {
        if (_updatingBackgroundColor || Props == null)
            return;
        var color = e.NewColor;
        MutateProperties(p => p.SetBackgroundColor(color.R, color.G, color.B, color.A));
    }

    private void OnAttachedToVisualTree(object? sender, Avalonia.VisualTreeAttachmentEventArgs e)
    {
        // _isAttached must be true before Resubscribe runs, because Resubscribe refuses to
        // subscribe while detached.
        _isAttached = true;
        AttachEditorSession();
        Resubscribe();
        SyncFontFromDomain();
        SyncColorFromDomain();
        SyncBackgroundColorFromDomain();
        SyncShrinkFromDomain();
        SyncChoiceStatesFromDomain();
        SyncMetricsFromDomain();
        SyncLayoutFromDomain();
    }

    private void OnDetachedFromVisualTree(object? sender, Avalonia.VisualTreeAttachmentEventArgs e)
    {
        _isAttached = false;
        // Stopping the timer and dropping the handler stops a detached panel from reacting to the
        // model.
        _selectionSettledTimer.Stop();
        Unsubscribe();
    }

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        // The new DataContext can bring a different Props object, so the pending timer is stopped
        // and the subscription is moved.
        _selectionSettledTimer.Stop();
        AttachEditorSession();
        Resubscribe();
        SyncFontFromDomain();
        // The color pickers are synced here only while the panel is in a visual tree. Attaching
        // syncs them in any case.
        if (VisualRoot != null)
        {
            SyncColorFromDomain();
            SyncBackgroundColorFromDomain();
        }
        SyncShrinkFromDomain();
        SyncChoiceStatesFromDomain();
        SyncMetricsFromDomain();
        SyncLayoutFromDomain();
    }

    /// <summary>
    /// Unsubscribing first keeps at most one live handler. _subscribedProperties records the exact
    /// object, so the handler can still be removed after Props has changed.
    /// </summary>
    private void Resubscribe()
    {
        Unsubscribe();
        if (!_isAttached)
            return;
        if (Props is not { } properties)
            return;
        _subscribedProperties = properties;
        properties.PropertyChanged += OnPropertiesChanged;
    }

    private void Unsubscribe()
    {
        if (_subscribedProperties == null)
            return;
        _subscribedProperties.PropertyChanged -= OnPropertiesChanged;
        _subscribedProperties = null;
    }

    private void OnPropertiesChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Notifications raised while the draft's history is executing are ignored.
        if (ActiveDraft?.History.IsExecuting == true)
            return;
        // Calls from other threads are re-posted to the UI thread. The history check runs again
        // when the posted call executes.
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(() => OnPropertiesChanged(sender, e));
            return;
        }
        // Layout is refreshed on every notification, whatever the property name.
        SyncLayoutFromDomain();
        // A Runs change affects every value that is read from the selected runs.
        if (e.PropertyName == nameof(TextProperties.Runs))
        {
            SyncFontFromDomain();
            SyncColorFromDomain();
            SyncMetricsFromDomain();
            SyncChoiceStatesFromDomain();
        }
        // A null or empty property name means all properties changed, so every later branch fires.
        if (string.IsNullOrEmpty(e.PropertyName)
            || e.PropertyName is nameof(TextProperties.FontSize)
            or nameof(TextProperties.FontWeight))
            SyncMetricsFromDomain();
        if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == nameof(TextProperties.FontFamily))
            SyncFontFromDomain();
        if (string.IsNullOrEmpty(e.PropertyName)
            || e.PropertyName is nameof(TextProperties.ColorR)
            or nameof(TextProperties.ColorG)
            or nameof(TextProperties.ColorB)
            or nameof(TextProperties.ColorA))
            SyncColorFromDomain();
        if (string.IsNullOrEmpty(e.PropertyName)
            || e.PropertyName is nameof(TextProperties.BackgroundColorR)
            or nameof(TextProperties.BackgroundColorG)
            or nameof(TextProperties.BackgroundColorB)
            or nameof(TextProperties.BackgroundColorA))
            SyncBackgroundColorFromDomain();
        if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == nameof(TextProperties.AutoFit))
            SyncShrinkFromDomain();
        if (string.IsNullOrEmpty(e.PropertyName)
            || e.PropertyName is nameof(TextProperties.FontWeight)
            or nameof(TextProperties.IsItalic)
            or nameof(TextProperties.ListType)
            or nameof(TextProperties.FontSlant)
            or nameof(TextProperties.IsUnderline)
            or nameof(TextProperties.IsStrikethrough)
            or nameof(TextProperties.HAlign)
            or nameof(TextProperties.VAlign)
            or nameof(TextProperties.ParagraphListTypes))
            SyncChoiceStatesFromDomain();
    }

    private void SyncChoiceStatesFromDomain()
    {
        var properties = Props;
        // The try/finally makes sure the flag is cleared even on an exception. A flag left set
        // would block every later slant edit.
        _updatingSlant = true;
        try
        {
            var fontSlant = this.FindControl<ComboBox>("FontSlantEditor")!;
            if (properties == null)
                fontSlant.SelectedIndex = -1;
            else
            {
                var current = SelectedValue(
                    run => run.ResolveSlant(properties.FontSlant),
                    properties.FontSlant);
                // A mixed slant shows as -1, which OnFontSlantSelectionChanged ignores.
                fontSlant.SelectedIndex = current.Mixed ? -1 : (int)current.Value;
            }
        }
        finally
        {
            _updatingSlant = false;
        }
        // Clear formatting is disabled when there are no properties or when a replacement font is
        // required.
        this.FindControl<Button>("ClearFormattingBtn")!.IsEnabled = properties != null
            && !properties.RequiresReplacementFont;

        // Weight 700 or more counts as bold, so 600 shows unchecked. A null result from
        // SelectedFlag for mixed runs leaves the toggle indeterminate.
        this.FindControl<ToggleButton>("BoldBtn")!.IsChecked = properties == null
            ? false
            : SelectedFlag(run => run.ResolveWeight(properties.FontWeight) >= 700, properties.FontWeight >= 700);
        this.FindControl<ToggleButton>("ItalicBtn")!.IsChecked = properties == null
            ? false
            : SelectedFlag(run => run.ResolveItalic(properties.IsItalic), properties.IsItalic);
        this.FindControl<ToggleButton>("UnderlineBtn")!.IsChecked = properties == null
            ? false
            : SelectedFlag(run => run.ResolveUnderline(properties.IsUnderline), properties.IsUnderline);
        this.FindControl<ToggleButton>("StrikethroughBtn")!.IsChecked = properties == null
            ? false
            : SelectedFlag(run => run.ResolveStrikethrough(properties.IsStrikethrough), properties.IsStrikethrough);
        // With null properties each comparison is false, so every alignment button is unchecked.
        this.FindControl<ToggleButton>("HAlignLeftBtn")!.IsChecked = properties?.HAlign == 0;
        this.FindControl<ToggleButton>("HAlignCenterBtn")!.IsChecked = properties?.HAlign == 1;
        this.FindControl<ToggleButton>("HAlignRightBtn")!.IsChecked = properties?.HAlign == 2;
        this.FindControl<ToggleButton>("VAlignTopBtn")!.IsChecked = properties?.VAlign == 0;
        this.FindControl<ToggleButton>("VAlignMiddleBtn")!.IsChecked = properties?.VAlign == 1;
        this.FindControl<ToggleButton>("VAlignBottomBtn")!.IsChecked = properties?.VAlign == 2;
        var (start, length) = SelectedRange;
        // Without properties the fallback (0, false) leaves the None list button checked.
        var (paragraphListType, paragraphMixed) = properties?.GetParagraphListValue(start, length)
            ?? (0, false);
        this.FindControl<ToggleButton>("ListNoneBtn")!.IsChecked = !paragraphMixed && paragraphListType == 0;
        this.FindControl<ToggleButton>("ListBulletBtn")!.IsChecked = !paragraphMixed && paragraphListType == 1;
        this.FindControl<ToggleButton>("ListNumberBtn")!.IsChecked = !paragraphMixed && paragraphListType == 2;
    }

    private void OnImproveTextClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Pending text editing is committed first, and the action stops if the commit fails. This
        // applies only when the context holds a ProjectViewModel.
        if (Context?.Project is ProjectViewModel project && !project.TryCommitTextEditing())
            return;
        if (Props is not { } props)
            return;
        var services = App.Services;
        var main = services?.GetService<MainViewModel>();
        var launcher = services?.GetService<TextImprovementLauncher>();
        if (main == null || launcher == null)
            return;

        // The host element is matched by reference to this exact Properties object among the
        // selected elements.
        var hostElement = main.Selection.SelectedElements
            .FirstOrDefault(el => ReferenceEquals(el.Properties, props));
        var scene = main.Project.Project.CurrentScene;
        if (hostElement == null || scene == null)
            return;

        // For any lifetime other than classic desktop the owner is null.
        var owner = (Application.Current?.ApplicationLifetime as
            Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)?.MainWindow;
        launcher.OpenFor(scene, hostElement, props, owner);
    }

    private Control BuildFontFamilyItem(string name, INameScope scope)
    {
        var item = new TextBlock { Text = name };
        // Names in the system font set are never flagged. Any other name is marked missing only
        // when it is neither an embedded family (compared case-insensitively) nor an installed
        // family or face.
        if (name != null && !_systemFontNames.Contains(name))
        {
            var notEmbedded = Props is not { } properties
                || !properties.EmbeddedFonts.Any(font =>
                    string.Equals(font.Family, name, StringComparison.OrdinalIgnoreCase));
            if (notEmbedded && !SharedTypefaceCache.IsInstalledFamilyOrFace(name))
                item.Classes.Add("missing-font");
        }
        return item;
    }

    /// <summary>
    /// List type codes are 0 none, 1 bullet and 2 numbered, matching the checks in
    /// SyncChoiceStatesFromDomain.
    /// </summary>
    private void OnListNoneClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        SetListType(0);
    }

    private void OnListBulletClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        SetListType(1);
    }

    private void OnListNumberClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        SetListType(2);
    }

    /// <summary>
    /// Horizontal alignment codes are 0 left, 1 center and 2 right, matching the HAlign toggle
    /// checks.
    /// </summary>
    private void OnHAlignLeftClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        SetHAlign(0);
    }

    private void OnHAlignCenterClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        SetHAlign(1);
    }
}
