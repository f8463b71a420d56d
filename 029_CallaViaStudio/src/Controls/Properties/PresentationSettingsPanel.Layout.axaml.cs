/*
 * Builds the presentation settings panel in code. InitializeComponent passes the control to
 * Populate, which fills a collapsed Expander with a vertical stack of sections: slide background,
 * slide transitions, touch calibration, teleprompter, studio mode, and WebSocket connection
 * fields. The static factories at the bottom each create one kind of control and attach its
 * bindings, so Populate mostly arranges their results in display order. Captions come from dynamic
 * resource keys. Values come from relative binding paths resolved against the DataContext the
 * panel inherits, and dotted paths such as Teleprompter.FontSize reach into child objects of that
 * context. The panel keeps no state of its own beyond the control tree.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Material.Icons;
using Material.Icons.Avalonia;
using CallaVia.Studio.Domain.Interfaces;
using Avalonia.Input;

namespace CallaVia.Studio.Controls.Properties;

public partial class PresentationSettingsPanel : UserControl
{
    /// <summary>
    /// The whole visual tree is created by passing this instance to Populate; nothing else runs
    /// during initialization here.
    /// </summary>
    private void InitializeComponent() => Populate(this);

    /// <summary>
    /// Sections appear top to bottom in the order of the Children.Add calls, so moving a call moves
    /// its rows. Each section after the first starts with a Separator followed by a SectionTitle.
    /// </summary>
    private static void Populate(PresentationSettingsPanel panel)
    {
        // A spacing of 12 separates every top-level row, and the extra gaps inside sections come
        // from per-row margins.
        var content = new StackPanel { Spacing = 12 };

        var header = ResourceText("PresentationSettings", 14);
        // The header is medium weight and wraps, so a long localized title breaks onto more lines
        // instead of being clipped in a narrow column.
        header.FontWeight = FontWeight.Medium;
        header.TextWrapping = TextWrapping.Wrap;

        // The Expander starts collapsed, so every control is built immediately but is only seen
        // once the user opens it.
        panel.Content = new Expander
        {
            IsExpanded = false,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Header = header,
            Content = content
        };

        // Slide background
        content.Children.Add(new StackPanel
        {
            Children =
            {
                LabelValueRow(FieldLabel("BackgroundOpacity"), PercentText("BackgroundOpacity")),
                OpacitySlider("BackgroundOpacity"),
                Hint("BackgroundOpacityHint", new Thickness(0, 4, 0, 0))
            }
        });

        var alignmentLabel = FieldLabel("BackgroundAlignmentForAll");
        // FieldLabel leaves wrapping off, so it is switched on afterwards for this caption alone.
        alignmentLabel.TextWrapping = TextWrapping.Wrap;
        // The three buttons bind the same command and differ only in their fixed parameter,
        // "left", "center" or "right", so the command receives the chosen alignment as its
        // argument.
        content.Children.Add(new StackPanel
        {
            Margin = new Thickness(0, 8, 0, 0),
            Children =
            {
                alignmentLabel,
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 4,
                    Children =
                    {
                        IconButton("SetBackgroundAlignmentForAllCommand", "left", "AlignLeftForAll", MaterialIconKind.FormatAlignLeft),
                        IconButton("SetBackgroundAlignmentForAllCommand", "center", "AlignCenterForAll", MaterialIconKind.FormatAlignCenter),
                        IconButton("SetBackgroundAlignmentForAllCommand", "right", "AlignRightForAll", MaterialIconKind.FormatAlignRight)
                    }
                }
            }
        });

        // Slide transitions
        content.Children.Add(new Separator());
        var transitionsTitle = SectionTitle("SlideTransitions");
        // Like the alignment caption, this title gets wrapping added after SectionTitle creates
        // it.
        transitionsTitle.TextWrapping = TextWrapping.Wrap;
        content.Children.Add(transitionsTitle);
        // Each SelectionBox pairs a list property that supplies the choices with a separate
        // property that holds the chosen item, here SlideTransitionTypes and
        // SelectedSlideTransitionType.
        content.Children.Add(new StackPanel
        {
            Children =
            {
                FieldLabel("SlideTransitionType"),
                SelectionBox("SlideTransitionTypes", "SelectedSlideTransitionType")
            }
        });
        content.Children.Add(new StackPanel
        {
            Children =
            {
                FieldLabel("SlideTransitionDuration"),
                SelectionBox("SlideTransitionDurations", "SelectedSlideTransitionDuration")
            }
        });

        // Touch calibration
        content.Children.Add(new Separator());
        content.Children.Add(SectionTitle("TouchCalibration"));

        var calibrationMonitorBox = SelectionBox("AvailableMonitors", "SelectedCalibrationMonitor");
        // DisplayMemberBinding makes the drop-down show each monitor's DisplayName rather than the
        // item's default text.
        calibrationMonitorBox.DisplayMemberBinding = new Binding("DisplayName");
        // This picker, both buttons below and the hint further down all depend on
        // IsTouchCalibrationAvailable. When it is false, the three controls are disabled and the
        // hint is shown.
        calibrationMonitorBox.Bind(InputElement.IsEnabledProperty, new Binding("IsTouchCalibrationAvailable"));
        content.Children.Add(new StackPanel
        {
            Children =
            {
                FieldLabel("SelectMonitor"),
                calibrationMonitorBox
            }
        });

        var calibrateButton = TextButton("CalibrateTouchCommand", "Calibrate");
        calibrateButton.Bind(InputElement.IsEnabledProperty, new Binding("IsTouchCalibrationAvailable"));
        var resetCalibrationButton = TextButton("ResetTouchCalibrationCommand", "ResetCalibration");
        resetCalibrationButton.Bind(InputElement.IsEnabledProperty, new Binding("IsTouchCalibrationAvailable"));
        content.Children.Add(new StackPanel
        {
            Spacing = 4,
            Margin = new Thickness(0, 4, 0, 0),
            Children = { calibrateButton, resetCalibrationButton }
        });

        var calibrationNotAvailable = Hint("CalibrationNotAvailable", new Thickness(0, 4, 0, 0));
        // The leading ! in the path negates the boolean, so the hint is visible exactly when
        // calibration is unavailable.
        calibrationNotAvailable.Bind(Visual.IsVisibleProperty, new Binding("!IsTouchCalibrationAvailable"));
        content.Children.Add(calibrationNotAvailable);

        // Teleprompter
        content.Children.Add(new Separator());
        content.Children.Add(SectionTitle("GlobalTeleprompter"));

        var teleprompterMonitorBox = SelectionBox("TeleprompterMonitors", "SelectedTeleprompterMonitor");
        // This picker also shows DisplayName. Unlike the calibration picker, it has no IsEnabled
        // binding and stays usable at all times.
        teleprompterMonitorBox.DisplayMemberBinding = new Binding("DisplayName");
        content.Children.Add(new StackPanel
        {
            Margin = new Thickness(0, 8, 0, 0),
            Children =
            {
                FieldLabel("TeleprompterMonitor"),
                teleprompterMonitorBox
            }
        });

        content.Children.Add(OptionBox("TeleprompterAutoOpen", "Teleprompter.AutoOpen", new Thickness(0, 8, 0, 0)));

        var openTeleprompterButton = TextButton("OpenTeleprompterWindowCommand", "OpenTeleprompterWindow");
        openTeleprompterButton.Margin = new Thickness(0, 8, 0, 0);
        content.Children.Add(openTeleprompterButton);

        // AcceptsReturn lets Enter insert line breaks. With a fixed height of 120 and wrapping on,
        // longer scripts grow vertically inside the box instead of widening it.
        var teleprompterText = new TextBox
        {
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            Height = 120
        };
        teleprompterText.Bind(TextBox.TextProperty, new Binding("Teleprompter.Text"));
        // The attached property reaches the TextBox's internal scroll viewer, so a vertical scroll
        // bar appears only when the text is taller than 120.
        ScrollViewer.SetVerticalScrollBarVisibility(teleprompterText, Avalonia.Controls.Primitives.ScrollBarVisibility.Auto);
        content.Children.Add(new StackPanel
        {
            Margin = new Thickness(0, 8, 0, 0),
            Children =
            {
                FieldLabel("Text"),
                teleprompterText
            }
        });

        content.Children.Add(new StackPanel
        {
            Margin = new Thickness(0, 8, 0, 0),
            Children =
            {
                LabelValuePair("FontSize", "Teleprompter.FontSize", "{0:F0}"),
                StepSlider("Teleprompter.FontSize", 10, 400, 10)
            }
        });

        // TwoWay is requested explicitly, so picking an entry in the combo box is written back to
        // Teleprompter.FontFamily.
        var fontFamilyBinding = new Binding("Teleprompter.FontFamily") { Mode = BindingMode.TwoWay };
        // The converter is looked up once, at construction, first from the panel and then from
        // Application.Current, which may be null. If neither lookup finds it, or the resource is
        // not an IValueConverter, the binding runs without a converter.
        if (panel.TryFindResource("FontFamilyConverter", out var converter) ||
            (Application.Current?.TryFindResource("FontFamilyConverter", out converter) ?? false))
        {
            fontFamilyBinding.Converter = converter as IValueConverter;
        }
        var fontFamilyBox = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
        // The choices come from Teleprompter.AvailableFontFamilies. The converter, if found, sits
        // between the selected item and Teleprompter.FontFamily in both directions.
        fontFamilyBox.Bind(ItemsControl.ItemsSourceProperty, new Binding("Teleprompter.AvailableFontFamilies"));
        fontFamilyBox.Bind(Avalonia.Controls.Primitives.SelectingItemsControl.SelectedItemProperty, fontFamilyBinding);
        content.Children.Add(new StackPanel
        {
            Margin = new Thickness(0, 8, 0, 0),
            Children =
            {
                FieldLabel("FontFamily"),
                fontFamilyBox
            }
        });

        // The toggle buttons pass a null parameter, so each teleprompter command acts on its own
        // state.
        content.Children.Add(new StackPanel
        {
            Margin = new Thickness(0, 8, 0, 0),
            Children =
            {
                FieldLabel("FontWeight"),
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 4,
                    Children =
                    {
                        IconButton("Teleprompter.ToggleBoldCommand", null, "Bold", MaterialIconKind.FormatBold),
                        IconButton("Teleprompter.ToggleItalicCommand", null, "Italic", MaterialIconKind.FormatItalic),
                        IconButton("Teleprompter.ToggleUnderlineCommand", null, "Underline", MaterialIconKind.FormatUnderline)
                    }
                }
            }
        });

        // The text colour and background colour pickers each bind one Color property of the
        // teleprompter object.
        content.Children.Add(new StackPanel
        {
            Margin = new Thickness(0, 8, 0, 0),
            Children =
            {
                FieldLabel("Color"),
                ColorBox("Teleprompter.TextColor")
            }
        });

        content.Children.Add(new StackPanel
        {
            Margin = new Thickness(0, 8, 0, 0),
            Children =
            {
                FieldLabel("Background"),
                ColorBox("Teleprompter.BackgroundColor")
            }
        });

        content.Children.Add(new StackPanel
        {
            Margin = new Thickness(0, 8, 0, 0),
            Children =
            {
                LabelValuePair("TeleprompterScrollSpeed", "Teleprompter.ScrollSpeed", "{0:F1}"),
                StepSlider("Teleprompter.ScrollSpeed", 0.1, 5, 0.1)
            }
        });

        content.Children.Add(new StackPanel
        {
            Margin = new Thickness(0, 8, 0, 0),
            Children =
            {
                LabelValueRow(WrappingLabel("BackgroundOpacity"), TopPercentText("Teleprompter.BackgroundOpacity")),
                OpacitySlider("Teleprompter.BackgroundOpacity")
            }
        });

        content.Children.Add(new StackPanel
        {
            Margin = new Thickness(0, 8, 0, 0),
            Children =
            {
                LabelValuePair("HorizontalPadding", "Teleprompter.HorizontalPadding", "{0:F0}"),
                StepSlider("Teleprompter.HorizontalPadding", 10, 200, 10)
            }
        });

        content.Children.Add(OptionBox("TeleprompterMirrorText", "Teleprompter.MirrorText", new Thickness(0, 8, 0, 0)));

        // Studio mode
        content.Children.Add(new Separator());
        content.Children.Add(SectionTitle("StudioModeSettings"));
        // The bottom margin of 8 sets the explanation apart from the checkboxes that follow.
        content.Children.Add(Hint("StudioModeHint", new Thickness(0, 4, 0, 8)));
        content.Children.Add(OptionBox("ShowStudioToolbar", "StudioSettings.ShowToolbar", new Thickness(0, 4, 0, 0)));
        content.Children.Add(OptionBox("ShowStudioRecordingIndicator", "StudioSettings.ShowRecordingIndicator", new Thickness(0, 4, 0, 0)));
        content.Children.Add(new StackPanel
        {
            Margin = new Thickness(0, 8, 0, 0),
            Children =
            {
                LabelValueRow(WrappingLabel("StudioPanelOpacity"), TopPercentText("StudioSettings.PanelOpacity")),
                OpacitySlider("StudioSettings.PanelOpacity")
            }
        });

        // OBS integration
        content.Children.Add(new Separator { Margin = new Thickness(0, 16, 0, 0) });
        var obsTitle = SectionTitle("OBSIntegration");
        obsTitle.Margin = new Thickness(0, 16, 0, 0);
        content.Children.Add(obsTitle);
        content.Children.Add(Hint("OBSIntegrationHint", new Thickness(0, 4, 0, 8)));
        content.Children.Add(OptionBox("EnableOBSIntegration", "StudioSettings.ObsIntegrationEnabled", new Thickness(0, 4, 0, 8)));

        // ResourceText is used directly, rather than FieldLabel, so the label can carry its own
        // top margin of 8.
        var obsUrlLabel = ResourceText("OBSWebSocketUrl", 12);
        obsUrlLabel.Margin = new Thickness(0, 8, 0, 4);
        content.Children.Add(obsUrlLabel);

        // The watermark only shows while the box is empty and is never written to the bound URL
        // property.
        var obsUrlBox = new TextBox
        {
            Watermark = "ws://127.0.0.1:4455",
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        obsUrlBox.Bind(TextBox.TextProperty, new Binding("StudioSettings.ObsWebSocketUrl"));
        content.Children.Add(obsUrlBox);

        var obsPasswordLabel = ResourceText("OBSWebSocketPassword", 12);
        obsPasswordLabel.Margin = new Thickness(0, 8, 0, 4);
        content.Children.Add(obsPasswordLabel);

        // PasswordChar replaces each displayed character with the mask symbol. The bound
        // StudioSettings property still receives the text as typed.
        var obsPasswordBox = new TextBox
        {
            PasswordChar = '●',
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        obsPasswordBox.Bind(TextBox.TextProperty, new Binding("StudioSettings.ObsWebSocketPassword"));
        // The watermark is a dynamic resource, so it follows changes to the resource dictionary
        // just like the labels do.
        obsPasswordBox.Bind(TextBox.WatermarkProperty, new DynamicResourceExtension("Password"));
        content.Children.Add(obsPasswordBox);
    }

    /// <summary>
    /// Base for every caption. The text is bound to a dynamic resource rather than copied, so it
    /// updates when the resource under that key changes.
    /// </summary>
    private static TextBlock ResourceText(string resourceKey, double fontSize)
    {
        var textBlock = new TextBlock { FontSize = fontSize };
        textBlock.Bind(TextBlock.TextProperty, new DynamicResourceExtension(resourceKey));
        return textBlock;
    }

    /// <summary>
    /// A standard 12-point caption with a 4-unit gap below it, placed above the control it
    /// describes.
    /// </summary>
    private static TextBlock FieldLabel(string resourceKey)
    {
        var label = ResourceText(resourceKey, 12);
        label.Margin = new Thickness(0, 0, 0, 4);
        return label;
    }

    /// <summary>
    /// A wrapping caption for use with LabelValueRow. The right margin of 8 keeps wrapped text
    /// clear of the value column.
    /// </summary>
    private static TextBlock WrappingLabel(string resourceKey)
    {
        var label = ResourceText(resourceKey, 12);
        label.Margin = new Thickness(0, 0, 8, 4);
        label.TextWrapping = TextWrapping.Wrap;
        return label;
    }

    /// <summary>
    /// A semibold 12-point caption used as the heading after each separator.
    /// </summary>
    private static TextBlock SectionTitle(string resourceKey)
    {
        var title = ResourceText(resourceKey, 12);
        title.FontWeight = FontWeight.SemiBold;
        return title;
    }

    /// <summary>
    /// An 11-point gray wrapping note. The caller sets its margin because the spacing around hints
    /// differs from section to section.
    /// </summary>
    private static TextBlock Hint(string resourceKey, Thickness margin)
    {
        var hint = ResourceText(resourceKey, 11);
        hint.Foreground = Brushes.Gray;
        hint.TextWrapping = TextWrapping.Wrap;
        hint.Margin = margin;
        return hint;
    }

    /// <summary>
    /// A value display that applies StringFormat to the bound number. It is display only and is
    /// paired with a slider that edits the same path.
    /// </summary>
    private static TextBlock BoundText(string path, string format, double fontSize)
    {
        var textBlock = new TextBlock { FontSize = fontSize };
        textBlock.Bind(TextBlock.TextProperty, new Binding(path) { StringFormat = format });
        return textBlock;
    }

    private static TextBlock PercentText(string path)
    {
        // P0 multiplies by 100 and rounds to whole percent, so 0.437 is shown as 44%; the exact
        // spacing and sign placement follow the current culture. The monospaced families keep
        // every digit the same width as the value changes.
        var value = BoundText(path, "{0:P0}", 11);
        value.FontFamily = new FontFamily("Consolas, Courier New");
        value.Margin = new Thickness(0, 0, 0, 4);
        return value;
    }

    /// <summary>
    /// Top alignment keeps the percentage level with the first line of a wrapped caption in the
    /// same row.
    /// </summary>
    private static TextBlock TopPercentText(string path)
    {
        var value = PercentText(path);
        value.VerticalAlignment = VerticalAlignment.Top;
        return value;
    }

    /// <summary>
    /// The star column gives the label all width left over after the Auto column fits the value.
    /// The column indexes are set on both blocks before they are added to the grid.
    /// </summary>
    private static Grid LabelValueRow(TextBlock label, TextBlock value)
    {
        Grid.SetColumn(label, 0);
        Grid.SetColumn(value, 1);
        return new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Children = { label, value }
        };
    }

    /// <summary>
    /// The caption and its formatted value sit side by side, 4 units apart, above the matching
    /// slider.
    /// </summary>
    private static StackPanel LabelValuePair(string resourceKey, string path, string format)
    {
        return new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            Margin = new Thickness(0, 0, 0, 4),
            Children =
            {
                ResourceText(resourceKey, 12),
                BoundText(path, format, 12)
            }
        };
    }

    /// <summary>
    /// The range 0 to 1 matches the fractions shown as percentages. Snapping is off, so dragging
    /// can produce any fraction. The 0.05 and 0.1 changes apply to keyboard and track steps.
    /// </summary>
    private static Slider OpacitySlider(string path)
    {
        var slider = new Slider
        {
            Minimum = 0,
            Maximum = 1,
            TickFrequency = 0.05,
            SmallChange = 0.05,
            LargeChange = 0.1,
            IsSnapToTickEnabled = false
        };
        // The binding asks for two-way mode explicitly, so moving the slider updates the bound
        // opacity.
        slider.Bind(Slider.ValueProperty, new Binding(path) { Mode = BindingMode.TwoWay });
        return slider;
    }

    /// <summary>
    /// Snapping on means every value lands on minimum plus a whole number of tickFrequency steps,
    /// up to maximum.
    /// </summary>
    private static Slider StepSlider(string path, double minimum, double maximum, double tickFrequency)
    {
        var slider = new Slider
        {
            Minimum = minimum,
            Maximum = maximum,
            TickFrequency = tickFrequency,
            IsSnapToTickEnabled = true
        };
        // No mode is given here, so the binding follows the Value property's default mode, unlike
        // OpacitySlider.
        slider.Bind(Slider.ValueProperty, new Binding(path));
        return slider;
    }

    /// <summary>
    /// Binds the choices and the selected item to two separate paths. Callers that need a display
    /// member set it on the returned box.
    /// </summary>
    private static ComboBox SelectionBox(string itemsPath, string selectedPath)
    {
        var comboBox = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
        comboBox.Bind(ItemsControl.ItemsSourceProperty, new Binding(itemsPath));
        comboBox.Bind(Avalonia.Controls.Primitives.SelectingItemsControl.SelectedItemProperty, new Binding(selectedPath));
        return comboBox;
    }

    /// <summary>
    /// The command parameter is a fixed object set once, while the command and the tooltip text are
    /// bound. The icon is fixed at 20 by 20.
    /// </summary>
    private static Button IconButton(string commandPath, object? commandParameter, string toolTipKey, MaterialIconKind kind)
    {
        var button = new Button
        {
            CommandParameter = commandParameter,
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(8),
            Content = new MaterialIcon { Kind = kind, Width = 20, Height = 20 }
        };
        button.Bind(Button.CommandProperty, new Binding(commandPath));
        button.Bind(ToolTip.TipProperty, new DynamicResourceExtension(toolTipKey));
        return button;
    }

    /// <summary>
    /// The caption is a wrapping, centered TextBlock inside a stretched button, so a long localized
    /// label breaks onto more lines instead of widening the panel.
    /// </summary>
    private static Button TextButton(string commandPath, string textKey)
    {
        var text = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center
        };
        text.Bind(TextBlock.TextProperty, new DynamicResourceExtension(textKey));

        var button = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            Padding = new Thickness(12, 6, 12, 6),
            Content = text
        };
        button.Bind(Button.CommandProperty, new Binding(commandPath));
        return button;
    }

    /// <summary>
    /// The checkbox content is the localized caption, and IsChecked is bound to the given path
    /// using the property's default binding mode.
    /// </summary>
    private static CheckBox OptionBox(string resourceKey, string path, Thickness margin)
    {
        var checkBox = new CheckBox { Margin = margin };
        checkBox.Bind(ContentControl.ContentProperty, new DynamicResourceExtension(resourceKey));
        checkBox.Bind(CheckBox.IsCheckedProperty, new Binding(path));
        return checkBox;
    }

    /// <summary>
    /// Left alignment keeps the picker at its natural width instead of stretching it across the
    /// panel.
    /// </summary>
    private static ColorPicker ColorBox(string path)
    {
        var picker = new ColorPicker { HorizontalAlignment = HorizontalAlignment.Left };
        picker.Bind(ColorView.ColorProperty, new Binding(path));
        return picker;
    }
}
