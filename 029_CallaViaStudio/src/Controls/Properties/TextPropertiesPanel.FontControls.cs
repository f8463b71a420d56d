/*
 * Connects the text panel's controls to the TextProperties element held in DataContext. The
 * constructor loads a case-insensitive list of installed font families from SkiaSharp and attaches
 * handlers to each formatting control. Most handlers first try FormatSelection on the selected
 * runs; when that returns false, they fall back to MutateProperties on the whole element. The sync
 * methods push domain values back into the controls with a guard flag set, so the control events
 * this causes do not write the values back again. Elements that need a replacement font accept
 * only installed families and switch the whole content to that one family.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using SkiaSharp;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Localization;

namespace CallaVia.Studio.Controls.Properties
{
    /// <summary>Text editing and formatting surface.</summary>
    public partial class TextPropertiesPanel : UserControl
    {
        public TextPropertiesPanel()
        {
            // _fontNames is observable, so the insert in SyncFontFromDomain appears in the combo
            // without rebinding; _systemFontNames keeps the installed set fixed for membership
            // checks.
            _fontNames = new ObservableCollection<string>();
            _systemFontNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Debounce: editing-state changes restart this timer, so SynchronizeEditors runs once,
            // 150 ms after the last change.
            _selectionSettledTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(150) };
            _selectionSettledTimer.Tick += OnSelectionSettled;
            InitializeComponent();

            // Names that differ only in case collapse to the first one seen before sorting,
            // matching the case-insensitive set below.
            var families = SKFontManager.Default.FontFamilies
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(name => name)
                .ToList();
            var fontCombo = this.FindControl<ComboBox>("FontFamilyComboBox");
            foreach (var family in families)
            {
                _fontNames.Add(family);
                _systemFontNames.Add(family);
            }
            // The font lists are filled even when the combo is absent, so the installed-family
            // checks still work.
            if (fontCombo != null)
            {
                fontCombo.ItemsSource = _fontNames;
                // The second argument turns off container recycling for the font items.
                fontCombo.ItemTemplate = new FuncDataTemplate<string>(CreateFontFamilyItem, false);
                fontCombo.SelectionChanged += OnFontSelectionChanged;
            }

            _colorPicker = this.FindControl<ColorPicker>("TextColorPicker");
            if (_colorPicker != null) _colorPicker.ColorChanged += OnColorPickerChanged;
            _backgroundColorPicker = this.FindControl<ColorPicker>("TextBackgroundColorPicker");
            if (_backgroundColorPicker != null) _backgroundColorPicker.ColorChanged += OnBackgroundColorPickerChanged;

            // These lookups use the null-forgiving operator, so every named control must exist in
            // the markup or construction throws.
            this.FindControl<ToggleButton>("BoldBtn")!.Click += OnToggleBold;
            this.FindControl<ToggleButton>("ItalicBtn")!.Click += OnToggleItalic;
            this.FindControl<ComboBox>("FontSlantEditor")!.SelectionChanged += OnFontSlantSelectionChanged;
            this.FindControl<ToggleButton>("UnderlineBtn")!.Click += OnToggleUnderline;
            this.FindControl<ToggleButton>("StrikethroughBtn")!.Click += OnToggleStrikethrough;
            this.FindControl<Button>("ClearFormattingBtn")!.Click += OnClearFormatting;
            // List and alignment buttons pass fixed indices 0, 1 and 2 in button order.
            this.FindControl<ToggleButton>("ListNoneBtn")!.Click += (_, _) => SetListType(0);
            this.FindControl<ToggleButton>("ListBulletBtn")!.Click += (_, _) => SetListType(1);
            this.FindControl<ToggleButton>("ListNumberBtn")!.Click += (_, _) => SetListType(2);
            this.FindControl<ToggleButton>("HAlignLeftBtn")!.Click += (_, _) => SetHAlign(0);
            this.FindControl<ToggleButton>("HAlignCenterBtn")!.Click += (_, _) => SetHAlign(1);
            this.FindControl<ToggleButton>("HAlignRightBtn")!.Click += (_, _) => SetHAlign(2);
            this.FindControl<ToggleButton>("VAlignTopBtn")!.Click += (_, _) => SetVAlign(0);
            this.FindControl<ToggleButton>("VAlignMiddleBtn")!.Click += (_, _) => SetVAlign(1);
            this.FindControl<ToggleButton>("VAlignBottomBtn")!.Click += (_, _) => SetVAlign(2);
            this.FindControl<Button>("ImproveTextBtn")!.Click += OnImproveTextClick;

            var editor = this.FindControl<RichTextBox>("TextEditBox");
            if (editor != null)
            {
                editor.GotFocus += OnEditorGotFocus;
                editor.LostFocus += OnEditorLostFocus;
                editor.EditingRequested += OnEditingRequested;
                // With Tunnel routing, this handler sees key presses before the editor handles
                // them.
                editor.AddHandler(KeyDownEvent, OnEditorKeyDown, RoutingStrategies.Tunnel);
                editor.EditingStateChanged += OnEditorEditingStateChanged;
            }

            // Each layout handler does nothing while _updatingLayout is set, so a refresh from
            // code is not written back to the element.
            this.FindControl<ComboBox>("ScrollbarModeEditor")!.SelectionChanged += (_, _) =>
            {
                if (!_updatingLayout)
                    MutateProperties(p => p.ScrollbarMode = this.FindControl<ComboBox>("ScrollbarModeEditor")!.SelectedIndex);
            };
            this.FindControl<NumericUpDown>("LineSpacingEditor")!.ValueChanged += (_, _) =>
            {
                if (_updatingLayout) return;
                // A cleared field gives a null Value, and then nothing is changed.
                if (this.FindControl<NumericUpDown>("LineSpacingEditor")!.Value is decimal value)
                    MutateProperties(p => p.LineSpacing = (float)value);
            };
            this.FindControl<Slider>("LetterSpacingEditor")!.PropertyChanged += (_, e) =>
            {
                // PropertyChanged fires for every property, so only Value changes count. A missing
                // element counts as needing a replacement font (?? true), and either case exits.
                if (_updatingLayout || e.Property != RangeBase.ValueProperty || (Props?.RequiresReplacementFont ?? true)) return;
                var spacing = (float)this.FindControl<Slider>("LetterSpacingEditor")!.Value;
                if (!FormatSelection(run => run with { LetterSpacing = spacing }))
                    MutateProperties(p => p.LetterSpacing = spacing);
            };
            this.FindControl<ToggleSwitch>("UseCustomLineHeightEditor")!.IsCheckedChanged += (_, _) =>
            {
                if (!_updatingLayout)
                    MutateProperties(p => p.UseCustomLineHeight = this.FindControl<ToggleSwitch>("UseCustomLineHeightEditor")!.IsChecked == true);
            };
            this.FindControl<Slider>("LineHeightEditor")!.PropertyChanged += (_, e) =>
            {
                if (!_updatingLayout && e.Property == RangeBase.ValueProperty)
                    MutateProperties(p => p.CustomLineHeightFactor = (float)this.FindControl<Slider>("LineHeightEditor")!.Value);
            };
            this.FindControl<CheckBox>("WrapEditor")!.IsCheckedChanged += (_, _) =>
            {
                if (!_updatingLayout)
                    MutateProperties(p => p.WrapEnabled = this.FindControl<CheckBox>("WrapEditor")!.IsChecked == true);
            };
            // The bool argument picks the editor: false means size and true means weight.
            this.FindControl<NumericUpDown>("FontSizeEditor")!.ValueChanged += (_, _) => OnFontMetricChanged(false);
            this.FindControl<NumericUpDown>("FontWeightEditor")!.ValueChanged += (_, _) => OnFontMetricChanged(true);

            _shrinkToFitCheck = this.FindControl<CheckBox>("ShrinkToFitCheck");
            if (_shrinkToFitCheck != null) _shrinkToFitCheck.IsCheckedChanged += OnShrinkToFitChanged;

            AttachedToVisualTree += OnAttachedToVisualTree;
            DetachedFromVisualTree += OnDetachedFromVisualTree;
            DataContextChanged += OnDataContextChanged;
        }

        private TextProperties? Props => DataContext as TextProperties;

        /// <summary>
        /// Each state change restarts the timer, and it only starts while the panel is attached.
        /// </summary>
        private void OnEditorEditingStateChanged(object? sender, EventArgs e)
        {
            _selectionSettledTimer.Stop();
            if (_isAttached) _selectionSettledTimer.Start();
        }

        private void OnSelectionSettled(object? sender, EventArgs e)
        {
            // The timer is stopped so each settled selection syncs once and not on every interval.
            _selectionSettledTimer.Stop();
            if (_isAttached) SynchronizeEditors();
        }

        private void OnEditorLostFocus(object? sender, RoutedEventArgs e)
        {
            // If a sync is still pending when focus leaves, it runs now. The timer is not stopped
            // here, so its tick can sync a second time.
            if (_isAttached && _selectionSettledTimer.IsEnabled)
                SynchronizeEditors();
        }

        private static void ShowFormattingLimit()
        {
            // If App.Services or the notification service is absent, no warning is shown.
            var localizer = LocalizationManager.Instance;
            (App.Services?.GetService(typeof(CallaVia.Studio.Services.Notifications.INotificationService)) as CallaVia.Studio.Services.Notifications.INotificationService)
                ?.ShowWarning(localizer.Get("Text"), localizer.Get("RichTextFormattingLimit"));
        }

        private void SyncMetricsFromDomain()
        {
            var p = Props;
            if (p == null) return;
            // Assigning Value raises ValueChanged; this flag makes OnFontMetricChanged ignore it.
            _updatingMetrics = true;
            try
            {
                // A run with no FontSize of its own uses the element's size.
                var size = SelectedValue<float>(run => run.FontSize ?? p.FontSize, p.FontSize);
                var weight = SelectedValue<int>(run => run.ResolveWeight(p.FontWeight), p.FontWeight);
                // A mixed selection, such as runs at 12 and 16, leaves the editor blank (null).
                this.FindControl<NumericUpDown>("FontSizeEditor")!.Value = size.HasMixedValue ? null : (decimal)size.Value;
                this.FindControl<NumericUpDown>("FontWeightEditor")!.Value = weight.HasMixedValue ? null : (decimal)weight.Value;
            }
            finally
            {
                _updatingMetrics = false;
            }
        }

        private void OnFontMetricChanged(bool weight)
        {
            // Exits when no element is bound as well, because null != false is true.
            if (_updatingMetrics || Props?.RequiresReplacementFont != false) return;
            var number = weight
                ? this.FindControl<NumericUpDown>("FontWeightEditor")?.Value
                : this.FindControl<NumericUpDown>("FontSizeEditor")?.Value;
            if (number is not decimal amount) return;

            if (weight)
            {
                // The cast truncates and the clamp bounds the result: 950 becomes 900, 50 becomes
                // 100, and 450.7 becomes 450. Weights of 700 or more also set Bold.
                var value = Math.Clamp((int)amount, 100, 900);
                if (!FormatSelection(run => run with { FontWeight = value, Bold = value >= 700 }))
                    MutateProperties(p => p.FontWeight = value);
            }
            else
            {
                var value = (float)amount;
                // NaN, infinities and sizes below 1 are ignored without any change.
                if (float.IsFinite(value) && value >= 1f && !FormatSelection(run => run with { FontSize = value }))
                    MutateProperties(p => p.FontSize = value);
            }
        }

        private void SyncFontFromDomain()
        {
            var combo = this.FindControl<ComboBox>("FontFamilyComboBox");
            if (combo == null) return;
            _updatingFont = true;
            try
            {
                var family = SelectedValue<string>(GetRunFontFamily, Props?.FontFamily);
                var value = family.HasMixedValue ? null : family.Value;
                // A family that is not installed is added at the top, so the combo can show it. It
                // stays in the list afterwards.
                if (!string.IsNullOrWhiteSpace(value) && !_fontNames.Contains(value)) _fontNames.Insert(0, value);
                // When the families are mixed, null clears the combo selection.
                combo.SelectedItem = value;
            }
            finally
            {
                _updatingFont = false;
            }
        }

        private void OnFontSelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            if (_updatingFont) return;
            var p = Props;
            if (p == null || sender is not ComboBox { SelectedItem: string family }) return;
            var current = SelectedValue(run => run.FontFamily ?? p.FontFamily, p.FontFamily);
            // Picking the family already in effect on a uniform selection does nothing.
            if (!current.HasMixedValue && current.Value == family) return;

            // An element needing a replacement font only takes installed families; any other pick
            // puts the combo back to the domain value.
            if (p.RequiresReplacementFont && !_systemFontNames.Contains(family))
            {
                SyncFontFromDomain();
                return;
            }

            // A replacement family covers the whole element, so it skips FormatSelection.
            if (p.RequiresReplacementFont)
                ReplacePdfFont(family);
            else if (!FormatSelection(run => run with { FontFamily = family }))
                MutateProperties(value => value.FontFamily = family);
        }

        private void OnEditPdfTextClick(object? sender, RoutedEventArgs e)
        {
            var p = Props;
            if (p?.RequiresReplacementFont != true) return;
            var family = p.FontFamily;
            // Fallback order: the element's own family if installed, then the UI default family if
            // installed, then the family that SharedTypefaceCache resolves for the UI name at the
            // element's weight and italic.
            if (!_systemFontNames.Contains(family))
            {
                var ui = FontManager.Current.DefaultFontFamily.Name;
                family = _systemFontNames.Contains(ui)
                    ? ui
                    : CallaVia.Studio.Engine.Rendering.SharedTypefaceCache.Get(ui, p.FontWeight, p.IsItalic).FamilyName;
            }
            ReplacePdfFont(family);
            this.FindControl<RichTextBox>("TextEditBox")!.Focus();
        }

        private void ReplacePdfFont(string family)
        {
            // The typographic contract is founded on one replacement family for the
            // whole content area; per-run overrides would re-impose the original font.
            MutateProperties(properties =>
            {
                // The disposable from BeginBatch is released at the end of the lambda, after the
                // runs are rewritten, so both changes sit in one batch.
                using var _ = properties.BeginBatch();
                properties.UseReplacementFont(family);
                var runs = properties.Runs;
                // Each existing run gets the new family, so no run keeps the original font; null
                // runs are left alone.
                if (runs != null) properties.SetRuns(runs.Select(run => run with { FontFamily = family }));
            });
        }

        private void OnToggleBold(object? sender, RoutedEventArgs e)
        {
            var p = Props;
            // While a draft is active or text exists, bold toggles on the selection; otherwise the
            // element-level toggle is used.
            if (p != null && (ActiveDraft != null || p.Text.Length > 0))
            {
                var selected = SelectedFlag(run => run.ResolveWeight(p.FontWeight) >= 700, p.FontWeight >= 700);
                // Only a true result turns bold off (400). False or null, including a mixed
                // selection, sets 700.
                var weight = selected == true ? 400 : 700;
                FormatSelection(run => run with { FontWeight = weight, Bold = weight >= 700 });
            }
            else
            {
                MutateProperties(p => p.ToggleBold());
            }
            // Refreshes the toggle buttons so they show the new state.
            SyncChoiceStatesFromDomain();
        }

        private void OnToggleItalic(object? sender, RoutedEventArgs e)
        {
            var p = Props;
            if (p != null && (ActiveDraft != null || p.Text.Length > 0))
            {
                // Any result but true, null included, turns italic on.
                var on = SelectedFlag(run => run.ResolveItalic(p.IsItalic), p.IsItalic) != true;
                // The run's FontSlant is reset to null together with setting both italic fields.
                FormatSelection(run => run with { ItalicOverride = on, Italic = on, FontSlant = null });
            }
            else
            {
                MutateProperties(p => p.ToggleItalic());
            }
            SyncChoiceStatesFromDomain();
        }
    }
}
