/*
 * Shows and edits the properties of a multi-element selection. Bind rebuilds the content from the
 * field catalog of the first resolved element's type and subscribes to owner, project, scene and
 * per-element events. Synchronize then loads each field's common value into its editor, and editor
 * changes go through Apply, which writes to every applicable element. Element notifications from
 * any thread are coalesced into one posted refresh. Membership or context changes re-subscribe the
 * elements and raise ContextInvalidated for the animation authoring helper. The _syncing and
 * _writing flags stop programmatic editor updates from writing back and stop the panel's own
 * writes from queuing refreshes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using CallaVia.Studio.Domain.Animations;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Project;
using CallaVia.Studio.Localization;
using CallaVia.Studio.Services;
using CallaVia.Studio.ViewModels.Project;

namespace CallaVia.Studio.Controls.Properties;

internal sealed partial class SelectionElementPropertiesPanel : UserControl,
    ISelectionPropertyInputHost, IElementPropertyAuthoringHost
{
    private ElementPropertySelection? _selection;
    /// <summary>
    /// One row per catalog field, rebuilt by Bind; IsFieldControl matches editors against these by
    /// reference, so controls from an earlier build no longer count.
    /// </summary>
    private readonly List<FieldRow> _rows = new();
    /// <summary>
    /// Elements that currently carry OnElementChanged, kept so the handlers come off the same
    /// instances even after Resolve starts returning a different set.
    /// </summary>
    private readonly List<SceneElement> _subscribed = new();
    private bool _attached;
    /// <summary>
    /// True while Synchronize pushes values into editors, so the change events those assignments
    /// raise are ignored by Apply.
    /// </summary>
    private bool _syncing;
    /// <summary>
    /// True while Apply writes, so the ElementChanged events caused by those writes do not queue a
    /// refresh.
    /// </summary>
    private bool _writing;
    /// <summary>
    /// Used as an Interlocked flag so at most one refresh post is pending at a time.
    /// </summary>
    private int _refreshQueued;
    /// <summary>
    /// Interlocked flag recording a GroupId or IsLocked change, which turns the pending refresh
    /// into a full InvalidateContext.
    /// </summary>
    private int _contextDirty;
    /// <summary>
    /// Field and captured elements of an open input operation or authoring session; Apply targets
    /// the captured list and Synchronize leaves that field's editor alone.
    /// </summary>
    private SelectionPropertyField? _inputField;
    private IReadOnlyList<SceneElement>? _inputElements;
    private event Action? ContextInvalidated;

    public SelectionElementPropertiesPanel() : this(null) { }

    internal SelectionElementPropertiesPanel(Func<CallaVia.Studio.ViewModels.Animation.AnimationTimelineViewModel?>? timeline)
    {
        // With no timeline supplied, the lambda looks up the ancestor window's MainViewModel on
        // every call, so it yields null while the panel is not in a window.
        _ = new Animation.AnimationPropertyAuthoring(this, timeline ?? (() =>
            (this.FindAncestorOfType<Window>()?.DataContext as CallaVia.Studio.ViewModels.MainViewModel)?.AnimationTimelineVm));
        DataContextChanged += (_, _) => Bind();
        // The culture handler is added only while attached, so the singleton holds no reference to
        // a detached panel.
        AttachedToVisualTree += (_, _) => { _attached = true; LocalizationManager.Instance.CultureChanged += OnCultureChanged; Bind(); };
        DetachedFromVisualTree += (_, _) =>
        {
            // _attached is cleared first so callbacks already posted to the dispatcher bail out.
            _attached = false; LocalizationManager.Instance.CultureChanged -= OnCultureChanged;
            ContextInvalidated?.Invoke(); Unsubscribe();
        };
    }

    event Action? IElementPropertyAuthoringHost.AuthoringContextInvalidated
    {
        add => ContextInvalidated += value;
        remove => ContextInvalidated -= value;
    }

    /// <summary>
    /// Comes from the current selection's owner; null when there is no selection.
    /// </summary>
    IUndoRedoManager? ISelectionPropertyInputHost.InputHistory =>
        _selection?.Owner.UndoRedoManager;

    bool ISelectionPropertyInputHost.IsFieldControl(Control control) =>
        control.Tag is SelectionPropertyField field &&
        _rows.Any(row => ReferenceEquals(row.Field, field));

    /// <summary>
    /// Resolves the selection afresh on each call and keeps only elements the field applies to;
    /// empty while detached or with no selection.
    /// </summary>
    private SceneElement[] Targets(SelectionPropertyField field) =>
        _attached && _selection is { } selection
            ? selection.Resolve().Where(element => field.Applies(element)).ToArray()
            : Array.Empty<SceneElement>();

    private void Bind()
    {
        // Handlers are removed before _selection is replaced, so they come off the previous
        // selection's owner, project and scene.
        ContextInvalidated?.Invoke();
        Unsubscribe();
        _selection = DataContext as ElementPropertySelection;
        _rows.Clear();
        var panel = new StackPanel { Spacing = 12, Margin = new Thickness(12) };
        panel.Children.Add(new TextBlock { Text = Localize("SelectionPropertiesTitle"), FontWeight = FontWeight.SemiBold });
        panel.Children.Add(new TextBlock
        {
            Text = Localize("SelectionPropertiesSingleOnlyHint"),
            TextWrapping = TextWrapping.Wrap,
            FontSize = 11,
        });
        Content = panel;
        // Detached or without a selection, the panel shows only the header text.
        if (!_attached || _selection is not { } selection)
            return;
        // An empty selection disables the panel and creates no rows or subscriptions.
        if (selection.Resolve() is not { Length: >= 1 } initialTargets)
        {
            IsEnabled = false;
            return;
        }
        // Fields come only from the first element's type; a row whose field applies to no current
        // target is hidden by Synchronize.
        var catalog = SelectionPropertyCatalog.For(initialTargets[0].Type);
        foreach (var field in catalog)
        {
            var row = CreateRow(field);
            _rows.Add(row);
            panel.Children.Add(row.Row);
        }
        selection.Owner.PropertyChanged += OnOwnerChanged;
        selection.Project.SceneNavigated += OnSceneChanged;
        selection.Project.PinnedElementsChanged += OnMembershipChanged;
        if (selection.Scene is { } scene)
            scene.ElementsChanged += OnMembershipChanged;
        SubscribeElements();
        Synchronize();
    }

    private void SubscribeElements()
    {
        foreach (var old in _subscribed)
            old.ElementChanged -= OnElementChanged;
        _subscribed.Clear();
        foreach (var element in _selection?.Resolve() ?? Array.Empty<SceneElement>())
        {
            _subscribed.Add(element);
            element.ElementChanged += OnElementChanged;
        }
    }

    private void Unsubscribe()
    {
        foreach (var old in _subscribed)
            old.ElementChanged -= OnElementChanged;
        _subscribed.Clear();
        if (_selection is not { } selection)
            return;
        selection.Owner.PropertyChanged -= OnOwnerChanged;
        selection.Project.SceneNavigated -= OnSceneChanged;
        selection.Project.PinnedElementsChanged -= OnMembershipChanged;
        if (selection.Scene is { } scene)
            scene.ElementsChanged -= OnMembershipChanged;
    }

    /// <summary>
    /// Only these property names change what the selection resolves to; other owner changes are
    /// ignored.
    /// </summary>
    private void OnOwnerChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs args)
    {
        if (args.PropertyName is nameof(ElementPropertySelection.Project)
            or nameof(ProjectViewModel.ActiveDocument)
            or nameof(ProjectViewModel.CurrentScene))
            InvalidateContext();
    }

    private void OnCultureChanged()
    {
        // Labels are localized when controls are built, so a culture change rebuilds everything;
        // _attached is checked again because the panel may detach before the post runs.
        Dispatcher.UIThread.Post(() =>
        {
            if (_attached)
                Bind();
        }, DispatcherPriority.Background);
    }
    private void OnSceneChanged(object? sender, SceneNavigationEvent args) => InvalidateContext();
    private void OnMembershipChanged(object? sender, SceneElementChangedEventArgs args) => InvalidateContext();

    private void InvalidateContext()
    {
        // Off the UI thread the call is re-posted, and the posted call checks _attached again
        // before running.
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(() =>
            {
                if (_attached)
                    InvalidateContext();
            });
            return;
        }
        // Authoring is notified first, then element handlers are refreshed and editors reloaded.
        ContextInvalidated?.Invoke();
        SubscribeElements();
        Synchronize();
    }

    private void OnElementChanged(SceneElement element, string property)
    {
        // The dirty mark is set even during the panel's own writes or with a refresh already
        // queued, so the pending refresh still does a full InvalidateContext.
        if (property is nameof(SceneElement.GroupId) or nameof(SceneElement.IsLocked))
            Interlocked.Exchange(ref _contextDirty, 1);
        // Example: three changes in one burst: the first sets _refreshQueued to 1 and posts, and
        // the other two see 1 and return.
        if (_writing || !_attached || Interlocked.Exchange(ref _refreshQueued, 1) != 0)
            return;
        Dispatcher.UIThread.Post(() =>
        {
            // Reset before any work, so changes made during Synchronize can queue another refresh.
            Interlocked.Exchange(ref _refreshQueued, 0);
            if (!_attached)
                return;
            if (Interlocked.Exchange(ref _contextDirty, 0) != 0)
                InvalidateContext();
            else
                Synchronize();
        }, DispatcherPriority.Background);
    }

    ISceneOperationScope? ISelectionPropertyInputHost.BeginPropertyInput(Control control)
    {
        // Null when the control is not a field editor or Apply button, there is no scene, or no
        // element applies.
        if (control.Tag is not SelectionPropertyField field
            || _selection?.Scene is not { } scene)
            return null;
        var targets = Targets(field);
        if (targets.Length == 0)
            return null;
        // Settle any buffered history before the property operation opens.
        _selection.Owner.HistoryRecorder.Flush();
        var scope = _selection.Owner.OperationScopes.BeginPropertyOperation(
            scene, targets, Localize(field.Label));
        // The targets are captured so later writes in this operation reach the same elements. In
        // this class only SetAuthoringElements with null clears the capture.
        _inputField = field;
        _inputElements = targets;
        return scope;
    }

    SceneElement[] IElementPropertyAuthoringHost.GetAuthoringElements(Scene scene, string path)
    {
        // The field is found by its animation path; elements are returned only for the selection's
        // own scene, and only those that are unlocked, still in the scene and have an animatable
        // property at that path.
        var field = _rows.FirstOrDefault(row => row.Field.Animation?.Path == path)?.Field;
        return field is not null && ReferenceEquals(scene, _selection?.Scene)
            ? Targets(field).Where(element => !element.IsLocked && scene.Elements.Contains(element) &&
                AnimatableProperties.Find(element.Type, path) is not null).ToArray()
            : Array.Empty<SceneElement>();
    }

    void IElementPropertyAuthoringHost.SetAuthoringElements(IReadOnlyList<SceneElement>? elements, string path)
    {
        // Null ends the capture; otherwise the field becomes the row matching the path, or null if
        // none matches, and Synchronize refreshes the editors.
        _inputElements = elements;
        _inputField = elements is null ? null : _rows.FirstOrDefault(row => row.Field.Animation?.Path == path)?.Field;
        Synchronize();
    }

    /// <summary>
    /// Writes an editor's value to every element the field applies to; while an input operation
    /// or animation authoring is open for the field, to the elements it captured. Values written
    /// while the editors are being synchronized are the elements' own and are not written back.
    /// </summary>
    private void Apply(SelectionPropertyField field, object? value)
    {
        if (_syncing)
            return;
        // The captured list is used only for the exact field instance that opened the capture.
        IReadOnlyList<SceneElement> targets = ReferenceEquals(field, _inputField) && _inputElements is { } captured
            ? captured
            : Targets(field);
        if (targets.Count == 0)
            return;
        // finally clears the flag even if a Write throws, so later element changes can still
        // refresh the editors.
        _writing = true;
        try
        {
            foreach (var element in targets)
                field.Write(element, value);
        }
        finally
        {
            _writing = false;
        }
    }

    private void Synchronize()
    {
        // The guard also prevents re-entry from editor events raised during the sync.
        if (!_attached || _syncing)
            return;
        _syncing = true;
        try
        {
            IsEnabled = _selection?.Resolve().Length > 0;
            foreach (var row in _rows)
            {
                var targets = Targets(row.Field);
                row.Row.IsVisible = targets.Length != 0;
                // The field being edited is skipped so its editor is not overwritten mid-input;
                // its row visibility is still updated.
                if (ReferenceEquals(row.Field, _inputField))
                    continue;
                var common = row.Field.CommonValue(targets);
                // A null common value shows the dash marker and passes null to the editor's sync
                // delegate.
                row.Mixed.IsVisible = common is null;
                row.Synchronize(common);
            }
        }
        finally
        {
            _syncing = false;
        }
    }

    /// <summary>
    /// Builds a label, editor, mixed marker and, except for actions, an Apply button. Returns the
    /// sync delegate; read is used only by the Apply button.
    /// </summary>
    private FieldRow CreateRow(SelectionPropertyField field)
    {
        var row = new StackPanel { Spacing = 4, Name = $"SelectionRow_{field.Id}" };
        row.Children.Add(new TextBlock { Text = Localize(field.Label), FontSize = 12 });
        var mixed = new TextBlock { Text = "—", IsVisible = false };
        Control editor;
        Action<object?> synchronize;
        Func<object?> read;
        switch (field.Kind)
        {
            case SelectionPropertyEditorKind.Number:
                var numeric = new NumericUpDown
                {
                    Minimum = (decimal)field.Minimum,
                    Maximum = (decimal)field.Maximum,
                    Increment = (decimal)field.Increment,
                    FormatString = "0.##",
                    MinHeight = 44,
                };
                // A cleared box has a null value, which is not written.
                numeric.ValueChanged += (_, args) =>
                {
                    if (args.NewValue is { } value) Apply(field, (double)value);
                };
                editor = numeric;
                // A non-double value, including a mixed null, clears the box; because _syncing is
                // set, the ValueChanged this causes writes nothing.
                synchronize = value => numeric.Value = value is double d ? (decimal)d : null;
                read = () => numeric.Value is { } value ? (double)value : null;
                break;
            case SelectionPropertyEditorKind.Boolean:
                var toggle = new ToggleSwitch
                {
                    OnContent = string.Empty,
                    OffContent = string.Empty,
                    MinHeight = 44,
                };
                toggle.IsCheckedChanged += (_, _) =>
                {
                    // An indeterminate state is never written; a mixed value sets IsChecked to
                    // null through the as bool? cast.
                    if (toggle.IsChecked is { } value) Apply(field, value);
                };
                editor = toggle;
                synchronize = value => toggle.IsChecked = value as bool?;
                read = () => toggle.IsChecked;
                break;
            case SelectionPropertyEditorKind.Choice:
                // Each item's Tag holds the raw choice value; sync selects by Equals, and no match
                // leaves nothing selected.
                var values = field.Choices.Select(choice => new ComboBoxItem
                {
                    Content = Localize(choice.Label),
                    Tag = choice.Value,
                }).ToArray();
                var combo = new ComboBox { ItemsSource = values, MinHeight = 44 };
                combo.SelectionChanged += (_, _) =>
                {
                    if (combo.SelectedItem is ComboBoxItem { Tag: { } value })
                        Apply(field, value);
                };
                editor = combo;
                synchronize = value => combo.SelectedItem = values.FirstOrDefault(item => Equals(item.Tag, value));
                read = () => (combo.SelectedItem as ComboBoxItem)?.Tag;
                break;
            case SelectionPropertyEditorKind.Color:
                var picker = new ColorPicker { HorizontalAlignment = HorizontalAlignment.Left };
                // Every color change is written at once, with no null check.
                picker.ColorChanged += (_, args) => Apply(field, args.NewColor);
                editor = picker;
                // A mixed value falls back to the first target's value, then Transparent, because
                // the picker cannot show an empty color.
                synchronize = value => picker.Color = value as Color? ?? field.CommonValue(Targets(field).Take(1).ToArray()) as Color? ?? Colors.Transparent;
                read = () => picker.Color;
                break;
            case SelectionPropertyEditorKind.FontFamily:
                // Built once when the row is created: system families plus the embedded, text and
                // callout families used by the current targets, deduplicated case-insensitively
                // and sorted.
                var families = SkiaSharp.SKFontManager.Default.FontFamilies
                    .Concat(Targets(field).SelectMany(element => element.Properties switch
                    {
                        TextProperties text => text.EmbeddedFonts
                            .Select(font => font.Family).Append(text.FontFamily),
                        GeometricProperties callout => new[] { callout.CalloutFontFamily },
                        _ => Array.Empty<string>(),
                    }))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(name => name).ToList();
                var fontPicker = new ComboBox
                {
                    ItemsSource = families,
                    MinHeight = 44,
                };
                fontPicker.SelectionChanged += (_, _) =>
                {
                    if (fontPicker.SelectedItem is string family)
                        Apply(field, family);
                };
                editor = fontPicker;
                // Retain and select an externally supplied value.
                synchronize = value =>
                {
                    if (value is string family &&
                        families.All(existing => !string.Equals(
                            existing, family, StringComparison.OrdinalIgnoreCase)))
                    {
                        // ItemsSource is replaced with a new array so the combo box sees the added
                        // family; the list stays the source for later duplicate checks.
                        families.Add(family);
                        fontPicker.ItemsSource = families.ToArray();
                    }
                    fontPicker.SelectedItem = value;
                };
                read = () => fontPicker.SelectedItem;
                break;
            case SelectionPropertyEditorKind.Action:
                // An action writes true on click and has no value to sync or read.
                var action = new Button { Content = Localize(field.Label), MinHeight = 44 };
                action.Click += (_, _) => Apply(field, true);
                editor = action;
                synchronize = _ => { };
                read = () => null;
                break;
            default:
                var text = new TextBox { MinHeight = 44, PlaceholderText = "—" };
                // Text is written on every change, and again when Enter is pressed.
                text.TextChanged += (_, _) =>
                {
                    if (text.Text is { } value) Apply(field, value);
                };
                text.KeyDown += (_, args) =>
                {
                    if (args.Key == Key.Enter && text.Text is { } value)
                        Apply(field, value);
                };
                editor = text;
                synchronize = value => text.Text = value as string;
                read = () => text.Text;
                break;
        }
        editor.Name = $"SelectionField_{field.Id}";
        // The Tag links the editor to its field for BeginPropertyInput and IsFieldControl.
        editor.Tag = field;
        if (field.Animation is { } animation)
            Animation.AnimationPropertyAuthoring.SetPath(editor, animation.Path);
        row.Children.Add(editor);
        row.Children.Add(mixed);
        if (field.Kind != SelectionPropertyEditorKind.Action)
        {
            // Writes the editor's current value again to every target without changing the editor,
            // for example to make mixed elements uniform.
            var apply = new Button
            {
                Content = Localize("SelectionPropertiesApply"),
                MinHeight = 44,
                Name = $"SelectionApply_{field.Id}",
            };
            // Tagged like the editor, so the button also counts as a field control and can begin
            // an input operation.
            apply.Tag = field;
            if (field.Animation is { } applyAnimation)
                Animation.AnimationPropertyAuthoring.SetPath(apply, applyAnimation.Path);
            apply.Click += (_, _) =>
            {
                if (read() is { } value) Apply(field, value);
            };
            row.Children.Add(apply);
        }
        return new FieldRow(field, row, mixed, synchronize);
    }

    private static string Localize(string key) =>
        LocalizationManager.Instance.Get(key);

    /// <summary>
    /// Pairs a field with its row, mixed marker and sync delegate so Synchronize can update rows
    /// without knowing the editor kind.
    /// </summary>
    private sealed record FieldRow(
        SelectionPropertyField Field,
        StackPanel Row,
        TextBlock Mixed,
        Action<object?> Synchronize);
}
