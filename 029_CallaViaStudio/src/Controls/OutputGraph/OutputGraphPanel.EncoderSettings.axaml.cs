/*
 * Builds the encoder settings section of the OutputGraph panel in code. It binds each control by
 * property name to whatever DataContext the section inherits. Codec, hardware preference and
 * quality preset are always shown. The per-preset quality fields, resolution mode, custom size and
 * bitrate sit inside a collapsible Advanced expander. Two inner panels show or hide themselves
 * from the current QualityPreset and ResolutionMode values.
 */
using System.Collections;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using CallaVia.Studio.Converters;
using CallaVia.Studio.Domain.Output;
using CallaVia.Studio.ViewModels.OutputGraph;

namespace CallaVia.Studio.Controls.OutputGraph;

/// <summary>
/// OutputGraph 参数编辑面板。
/// </summary>
public partial class OutputGraphPanel : UserControl
{
    public OutputGraphPanel()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Calls BuildLayout to construct the panel's content in code.
    /// </summary>
    private void InitializeComponent()
    {
        BuildLayout();
    }

    // 编码参数：编码器、硬件偏好、质量预设，以及可展开的高级选项。
    private static Control BuildEncoderSettings()
    {
        var root = new StackPanel { Spacing = 4 };
        root.Children.Add(CreateFieldLabel("OutputGraph_Codec"));
        root.Children.Add(CreateComboBox(OutputEnumSources.Codecs, "Codec"));
        root.Children.Add(CreateFieldLabel("OutputGraph_Hardware"));
        root.Children.Add(CreateComboBox(OutputEnumSources.HardwarePreferences, "Hardware"));
        root.Children.Add(CreateFieldLabel("OutputGraph_QualityPreset"));
        root.Children.Add(CreateComboBox(OutputEnumSources.QualityPresets, "QualityPreset"));

        var customQuality = new StackPanel { Spacing = 4 };
        // The QualityPreset value and OutputQualityPreset.Custom go to EqualityConverter, whose
        // result drives visibility, so Fps, Crf and EncodingPreset appear only for the Custom
        // preset.
        customQuality.Bind(Visual.IsVisibleProperty, new Binding("QualityPreset")
        {
            Converter = EqualityConverter.Instance,
            ConverterParameter = OutputQualityPreset.Custom,
        });
        customQuality.Children.Add(CreateFieldLabel("OutputGraph_Fps"));
        customQuality.Children.Add(CreateTextBox("Fps"));
        customQuality.Children.Add(CreateFieldLabel("OutputGraph_Crf"));
        customQuality.Children.Add(CreateTextBox("Crf"));
        customQuality.Children.Add(CreateFieldLabel("OutputGraph_EncodingPreset"));
        customQuality.Children.Add(CreateTextBox("EncodingPreset"));

        var customResolution = new StackPanel { Spacing = 4 };
        // This works the same way as the quality panel: Width and Height are shown only while
        // ResolutionMode matches OutputResolutionMode.Custom.
        customResolution.Bind(Visual.IsVisibleProperty, new Binding("ResolutionMode")
        {
            Converter = EqualityConverter.Instance,
            ConverterParameter = OutputResolutionMode.Custom,
        });
        customResolution.Children.Add(CreateFieldLabel("OutputGraph_Width"));
        customResolution.Children.Add(CreateTextBox("Width"));
        customResolution.Children.Add(CreateFieldLabel("OutputGraph_Height"));
        customResolution.Children.Add(CreateTextBox("Height"));

        var advanced = new StackPanel { Spacing = 4 };
        // Because the custom quality fields are nested in the expander's content, the Advanced
        // section must be expanded before they can be seen, even with a Custom preset.
        advanced.Children.Add(customQuality);
        advanced.Children.Add(CreateFieldLabel("OutputGraph_ResolutionMode"));
        advanced.Children.Add(CreateComboBox(OutputEnumSources.ResolutionModes, "ResolutionMode"));
        advanced.Children.Add(customResolution);
        advanced.Children.Add(CreateFieldLabel("OutputGraph_Bitrate"));
        advanced.Children.Add(CreateTextBox("BitrateKbps"));

        var expander = new Expander();
        // The header follows the OutputGraph_Advanced resource looked up from the expander, so it
        // updates if that resource changes.
        expander.Bind(HeaderedContentControl.HeaderProperty, expander.GetResourceObservable("OutputGraph_Advanced"));
        expander.Margin = new Thickness(0, 4, 0, 0);
        expander.Content = advanced;
        root.Children.Add(expander);

        return root;
    }

    private static ComboBox CreateComboBox(IEnumerable items, string path)
    {
        var comboBox = new ComboBox
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            ItemsSource = items,
        };
        // TwoWay writes the chosen item back to the property at path, and the selection can only
        // display values present in items.
        comboBox.Bind(SelectingItemsControl.SelectedItemProperty, new Binding(path) { Mode = BindingMode.TwoWay });
        return comboBox;
    }

    private static TextBox CreateTextBox(string path)
    {
        var textBox = new TextBox();
        // TwoWay pushes edited text back to the property at path; numeric targets such as Width
        // rely on the binding's conversion.
        textBox.Bind(TextBox.TextProperty, new Binding(path) { Mode = BindingMode.TwoWay });
        return textBox;
    }
}
