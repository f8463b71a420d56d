/*
 * Builds, in code, the editor for a file output: a directory box, an audio bus selector, a
 * container combo box, and a collapsible advanced section with option check boxes, a file name
 * pattern and an audio bitrate box. Each input binds two-way by property name to the DataContext
 * the returned control inherits, so the editor keeps no state of its own. Label, header,
 * placeholder and automation texts come from resource keys through BindResource.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Threading;
using CallaVia.Studio.ViewModels.OutputGraph;

namespace CallaVia.Studio.Controls.OutputGraph;

public partial class OutputGraphPanel : UserControl
{
    /// <summary>
    /// Static, so each call returns a fresh tree; which view model it edits depends only on where
    /// it is placed.
    /// </summary>
    private static Control BuildFileOutputEditor()
    {
        var root = new StackPanel { Spacing = 4 };

        root.Children.Add(CreateFieldLabel("OutputGraph_Directory"));
        var directoryBox = new TextBox();
        directoryBox.Bind(TextBox.TextProperty, new Binding("Directory") { Mode = BindingMode.TwoWay });
        root.Children.Add(directoryBox);

        root.Children.Add(CreateFieldLabel("OutputGraph_AudioBus"));
        root.Children.Add(CreateAudioBusSelector("AudioBusId"));

        root.Children.Add(CreateFieldLabel("OutputGraph_Container"));
        // The selection binding shows a value only when the Container value matches one of the
        // items in OutputEnumSources.Containers.
        var containerBox = new ComboBox
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            ItemsSource = OutputEnumSources.Containers
        };
        containerBox.Bind(ComboBox.SelectedItemProperty, new Binding("Container") { Mode = BindingMode.TwoWay });
        root.Children.Add(containerBox);

        // An Expander starts collapsed by default, so these options stay hidden until the user
        // opens it.
        var advanced = new Expander { Margin = new Thickness(0, 4, 0, 0) };
        BindResource(advanced, Expander.HeaderProperty, "OutputGraph_Advanced");

        var advancedPanel = new StackPanel { Spacing = 6 };
        advancedPanel.Children.Add(CreateOptionCheckBox("OutputGraph_AutoRemux", "AutoRemux"));
        advancedPanel.Children.Add(CreateOptionCheckBox("OutputGraph_DeleteSource", "DeleteSourceAfterRemux"));
        advancedPanel.Children.Add(CreateOptionCheckBox("OutputGraph_UseFastStart", "UseFastStart"));
        advancedPanel.Children.Add(CreateOptionCheckBox("OutputGraph_SaveSeparateAudioTrack", "SaveSeparateAudioTrack"));

        advancedPanel.Children.Add(CreateFieldLabel("OutputGraph_FileNamePattern"));
        var patternBox = new TextBox();
        patternBox.Bind(TextBox.TextProperty, new Binding("FileNamePattern") { Mode = BindingMode.TwoWay });
        BindResource(patternBox, TextBox.PlaceholderTextProperty, "OutputGraph_FileNamePatternHint");
        advancedPanel.Children.Add(patternBox);

        advancedPanel.Children.Add(CreateFieldLabel("OutputGraph_AudioBitrate"));
        var bitrateBox = new TextBox { MinHeight = 44 };
        bitrateBox.Bind(TextBox.TextProperty, new Binding("AudioBitrate") { Mode = BindingMode.TwoWay });
        // The automation name reuses the label's resource key so assistive tools announce this box
        // by the same text.
        BindResource(bitrateBox, AutomationProperties.NameProperty, "OutputGraph_AudioBitrate");
        advancedPanel.Children.Add(bitrateBox);

        advanced.Content = advancedPanel;
        root.Children.Add(advanced);

        return root;
    }

    private static TextBlock CreateFieldLabel(string resourceKey)
    {
        var label = new TextBlock();
        // The field-label class lets styles target all these labels at once.
        label.Classes.Add("field-label");
        BindResource(label, TextBlock.TextProperty, resourceKey);
        return label;
    }

    /// <summary>
    /// The resource key supplies the visible text and the path names the bound boolean property.
    /// </summary>
    private static CheckBox CreateOptionCheckBox(string resourceKey, string path)
    {
        var checkBox = new CheckBox();
        BindResource(checkBox, ContentControl.ContentProperty, resourceKey);
        checkBox.Bind(CheckBox.IsCheckedProperty, new Binding(path) { Mode = BindingMode.TwoWay });
        return checkBox;
    }

}
