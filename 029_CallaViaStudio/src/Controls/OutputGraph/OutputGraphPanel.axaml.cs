/*
 * Builds the output graph panel's whole visual tree in code: a toolbar row with add, remove, reset
 * and start/stop buttons, and a body that splits into a pan-and-zoom graph canvas and a
 * fixed-width inspector. Almost every control gets its commands and state through string binding
 * paths on the DataContext, while texts, tooltips and brushes come from resource keys through
 * BindResource, so they follow resource changes. Named controls go into a local NameScope that is
 * attached to the panel only at the end, and the reset click handler depends on that scope to find
 * the zoom border. The inspector shows a different editor depending on the runtime type of the
 * selected node's config.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.PanAndZoom;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using Material.Icons;
using Material.Icons.Avalonia;
using CallaVia.Studio.Domain.Output;
using Avalonia.Input;

namespace CallaVia.Studio.Controls.OutputGraph;

public partial class OutputGraphPanel : UserControl
{
    private void BuildLayout()
    {
        // Names registered here cannot be found until the scope is attached to the panel and
        // completed at the very end of this method.
        var nameScope = new NameScope();

        // These styles are scoped to this panel and matched by class: section-title is used by the
        // inspector heading, and field-label by the node name label.
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("section-title"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 13d),
                new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold),
                new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("ForegroundLeadColor")),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 0, 10)),
            }
        });
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("field-label"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 11d),
                new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("MutedColor")),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 8, 0, 4)),
            }
        });
        // The right and bottom margins space the buttons inside the wrapping toolbar, and the
        // reset button reuses this class.
        Styles.Add(new Style(x => x.OfType<Button>().Class("quick-add"))
        {
            Setters =
            {
                new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 6, 6)),
            }
        });

        // The Auto row sizes the toolbar to its content, and the star row gives the graph and
        // inspector all remaining height.
        var root = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(new GridLength(1, GridUnitType.Star)),
            }
        };
        Content = root;

        // Toolbar
        var toolbarBorder = new Border
        {
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(12, 8, 12, 8),
        };
        Grid.SetRow(toolbarBorder, 0);
        BindResource(toolbarBorder, Border.BackgroundProperty, "CardBackgroundColor");
        BindResource(toolbarBorder, Border.BorderBrushProperty, "BorderColor");
        root.Children.Add(toolbarBorder);

        // The add panel takes the stretching column and can wrap, while the action buttons keep
        // their natural width at the right edge.
        var toolbarGrid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                new ColumnDefinition(GridLength.Auto),
            }
        };
        toolbarBorder.Child = toolbarGrid;

        // A WrapPanel lets the quick-add buttons move onto extra lines when the toolbar is narrow
        // instead of being clipped.
        var addPanel = new WrapPanel { Orientation = Orientation.Horizontal };
        Grid.SetColumn(addPanel, 0);
        toolbarGrid.Children.Add(addPanel);

        addPanel.Children.Add(CreateQuickAddButton("OutputGraph_AddRecording", "AddRecordingCommand"));
        addPanel.Children.Add(CreateQuickAddButton("OutputGraph_AddStreaming", "AddStreamingCommand"));
        addPanel.Children.Add(CreateQuickAddButton("OutputGraph_AddNdi", "AddNdiCommand"));
        addPanel.Children.Add(CreateQuickAddButton("OutputGraph_AddVCam", "AddVirtualCameraCommand"));
        addPanel.Children.Add(CreateQuickAddButton("OutputGraph_AddProjection", "AddProjectionCommand"));

        var separator = new Separator
        {
            Width = 1,
            Margin = new Thickness(6, 2, 6, 2),
        };
        // The separator is painted with the border brush, so it reads as a one-pixel divider
        // between the add buttons and the remove button.
        BindResource(separator, TemplatedControl.BackgroundProperty, "BorderColor");
        addPanel.Children.Add(separator);

        var removeButton = CreateIconButton("RemoveSelectedCommand", "OutputGraph_Remove", MaterialIconKind.Delete, "DestructiveActionColor");
        // The remove button is disabled whenever the view model reports no selection.
        removeButton.Bind(InputElement.IsEnabledProperty, new Binding("HasSelection"));
        addPanel.Children.Add(removeButton);

        var actionPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
        };
        Grid.SetColumn(actionPanel, 1);
        toolbarGrid.Children.Add(actionPanel);

        // The name is set on the control and also registered in the local scope, which is what
        // makes it resolvable by name once the scope is attached.
        var resetGraphButton = new Button { Name = "ResetGraphButton" };
        nameScope.Register("ResetGraphButton", resetGraphButton);
        resetGraphButton.Classes.Add("Outline");
        resetGraphButton.Classes.Add("touch");
        resetGraphButton.Classes.Add("quick-add");
        BindResource(resetGraphButton, ContentControl.ContentProperty, "OutputGraph_Reset");
        resetGraphButton.Bind(Button.CommandProperty, new Binding("ResetCommand"));
        // The button has both a bound command and a Click handler; both run on a click, so
        // anything OnResetGraphClick does happens alongside ResetCommand rather than instead
        // of it.
        resetGraphButton.Click += OnResetGraphClick;
        actionPanel.Children.Add(resetGraphButton);

        actionPanel.Children.Add(CreateIconButton("StartAllCommand", "OutputGraph_StartAll", MaterialIconKind.Play, "SuccessColor"));
        actionPanel.Children.Add(CreateIconButton("StopAllCommand", "OutputGraph_StopAll", MaterialIconKind.Stop, "DestructiveActionColor"));

        // Graph area and inspector
        var bodyGrid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(290, GridUnitType.Pixel)),
            }
        };
        Grid.SetRow(bodyGrid, 1);
        root.Children.Add(bodyGrid);

        // Dragging with the left button pans the canvas, and zoom is clamped to between 0.2x and
        // 4x on each axis. ClipToBounds stops zoomed content from drawing over the inspector.
        var zoomBorder = new ZoomBorder
        {
            Name = "zoomBorder",
            Stretch = StretchMode.Uniform,
            ClipToBounds = true,
            EnablePan = true,
            EnableZoom = true,
            PanButton = ButtonName.Left,
            MinZoomX = 0.2,
            MinZoomY = 0.2,
            MaxZoomX = 4,
            MaxZoomY = 4,
        };
        Grid.SetColumn(zoomBorder, 0);
        // OnResetGraphClick looks up this exact string, so renaming it in one place breaks the
        // reset fit unless the other is changed too.
        nameScope.Register("zoomBorder", zoomBorder);
        BindResource(zoomBorder, Border.BackgroundProperty, "BackgroundColor");
        bodyGrid.Children.Add(zoomBorder);

        var graphView = new NodeGraphView { Name = "graphView" };
        nameScope.Register("graphView", graphView);
        graphView.Bind(NodeGraphView.GraphProperty, new Binding("Graph"));
        // TwoWay lets a click on a node in the view set the view model's SelectedNode, and a
        // selection made in the view model highlights the node in the view.
        graphView.Bind(NodeGraphView.SelectedNodeProperty, new Binding("SelectedNode") { Mode = BindingMode.TwoWay });
        zoomBorder.Child = graphView;

        var inspectorBorder = new Border
        {
            BorderThickness = new Thickness(1, 0, 0, 0),
            Padding = new Thickness(14),
        };
        Grid.SetColumn(inspectorBorder, 1);
        BindResource(inspectorBorder, Border.BackgroundProperty, "CardBackgroundColor");
        BindResource(inspectorBorder, Border.BorderBrushProperty, "BorderColor");
        bodyGrid.Children.Add(inspectorBorder);

        // Turning off horizontal scrolling forces the inspector content to wrap within the column
        // width, and a vertical bar appears only when the content overflows.
        var scrollViewer = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        };
        inspectorBorder.Child = scrollViewer;

        var inspectorPanel = new StackPanel { Spacing = 4 };
        scrollViewer.Content = inspectorPanel;

        var inspectorTitle = new TextBlock();
        inspectorTitle.Classes.Add("section-title");
        BindResource(inspectorTitle, TextBlock.TextProperty, "OutputGraph_Inspector");
        inspectorPanel.Children.Add(inspectorTitle);

        var noSelectionText = new TextBlock
        {
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
        };
        BindResource(noSelectionText, TextBlock.TextProperty, "OutputGraph_NoSelection");
        BindResource(noSelectionText, TextBlock.ForegroundProperty, "MutedColor");
        // The "!" prefix negates HasSelection, so this text and the selection panel below are
        // never shown at the same time.
        noSelectionText.Bind(Visual.IsVisibleProperty, new Binding("!HasSelection"));
        inspectorPanel.Children.Add(noSelectionText);

        var selectionPanel = new StackPanel { Spacing = 4 };
        selectionPanel.Bind(Visual.IsVisibleProperty, new Binding("HasSelection"));
        inspectorPanel.Children.Add(selectionPanel);

        var nodeNameLabel = new TextBlock();
        nodeNameLabel.Classes.Add("field-label");
        BindResource(nodeNameLabel, TextBlock.TextProperty, "OutputGraph_NodeName");
        selectionPanel.Children.Add(nodeNameLabel);

        var nodeNameBox = new TextBox();
        // Edits write straight back to the selected node's Name property.
        nodeNameBox.Bind(TextBox.TextProperty, new Binding("SelectedNode.Name") { Mode = BindingMode.TwoWay });
        selectionPanel.Children.Add(nodeNameBox);

        var toggleLiveButton = new Button
        {
            Margin = new Thickness(0, 8, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center,
        };
        BindResource(toggleLiveButton, ContentControl.ContentProperty, "OutputGraph_ToggleLive");
        toggleLiveButton.Bind(Button.CommandProperty, new Binding("ToggleSelectedLiveCommand"));
        // Only shown for output nodes (SelectedIsOutput), while its command is bound
        // independently.
        toggleLiveButton.Bind(Visual.IsVisibleProperty, new Binding("SelectedIsOutput"));
        selectionPanel.Children.Add(toggleLiveButton);

        var errorText = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 8, 0, 0),
        };
        // The message is read through SelectedLiveDiagnostic, while visibility hangs on
        // HasSelectedLiveDiagnostic, so the text shows only when the view model reports a diagnostic.
        errorText.Bind(TextBlock.TextProperty, new Binding("SelectedLiveDiagnostic.Message"));
        errorText.Bind(Visual.IsVisibleProperty, new Binding("HasSelectedLiveDiagnostic"));
        BindResource(errorText, TextBlock.ForegroundProperty, "ErrorColor");
        selectionPanel.Children.Add(errorText);

        var configHost = new ContentControl { Margin = new Thickness(0, 4, 0, 0) };
        // The host's content is the selected node's config object, and the first template whose
        // type matches that object builds its editor. The builders ignore both template arguments,
        // so each editor has to bind relative to the data context it inherits.
        configHost.Bind(ContentControl.ContentProperty, new Binding("SelectedNode.Config"));
        // For example, selecting a node whose Config is a FileOutputConfig skips this template and
        // picks the next one, which calls BuildFileOutputEditor.
        configHost.DataTemplates.Add(new FuncDataTemplate<EncoderNodeConfig>((_, _) => BuildEncoderSettings()));
        configHost.DataTemplates.Add(new FuncDataTemplate<FileOutputConfig>((_, _) => BuildFileOutputEditor()));
        configHost.DataTemplates.Add(new FuncDataTemplate<RtmpOutputConfig>((_, _) => BuildStreamOutputEditor()));
        configHost.DataTemplates.Add(new FuncDataTemplate<NdiOutputConfig>((_, _) => BuildNdiOutputEditor()));
        configHost.DataTemplates.Add(new FuncDataTemplate<VCamOutputConfig>((_, _) => BuildDeviceNameField()));
        configHost.DataTemplates.Add(new FuncDataTemplate<ProjectionOutputConfig>((_, _) => BuildMonitorKeyField()));
        selectionPanel.Children.Add(configHost);

        var hintText = new TextBlock
        {
            Margin = new Thickness(0, 16, 0, 0),
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap,
        };
        BindResource(hintText, TextBlock.TextProperty, "OutputGraph_Hint");
        BindResource(hintText, TextBlock.ForegroundProperty, "MutedColor");
        // The hint is added to the inspector panel rather than the selection panel, so it is shown
        // whether or not a node is selected.
        inspectorPanel.Children.Add(hintText);

        // Attaching the scope to the panel is what allows FindControl on this control to resolve
        // the registered names.
        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    /// <summary>
    /// Builds a text button for the toolbar, where contentKey is a resource key for the label and
    /// commandPath is a binding path resolved against the DataContext.
    /// </summary>
    private static Button CreateQuickAddButton(string contentKey, string commandPath)
    {
        var button = new Button();
        button.Classes.Add("Outline");
        button.Classes.Add("touch");
        button.Classes.Add("quick-add");
        BindResource(button, ContentControl.ContentProperty, contentKey);
        button.Bind(Button.CommandProperty, new Binding(commandPath));
        return button;
    }

    /// <summary>
    /// Builds a button with no text: its meaning comes from the icon and from a tooltip resolved
    /// from tipKey, and the icon's color is resolved from colorKey.
    /// </summary>
    private static Button CreateIconButton(string commandPath, string tipKey, MaterialIconKind kind, string colorKey)
    {
        var button = new Button();
        button.Classes.Add("icon");
        button.Classes.Add("touch");
        button.Bind(Button.CommandProperty, new Binding(commandPath));
        BindResource(button, ToolTip.TipProperty, tipKey);

        var icon = new MaterialIcon { Kind = kind };
        BindResource(icon, TemplatedControl.ForegroundProperty, colorKey);
        button.Content = icon;
        return button;
    }

    /// <summary>After the graph is reset, the view is fitted to it again.</summary>
    private void OnResetGraphClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e) =>
        this.FindControl<ZoomBorder>("zoomBorder")?.ResetMatrix();

    /// <summary>
    /// Binds a property to a resource key instead of reading the resource once, so the value
    /// updates whenever that resource changes.
    /// </summary>
    private static void BindResource(Control control, AvaloniaProperty property, string key)
    {
        // The observable resolves the key from the control's position in the tree, so the value
        // comes from the nearest resources that define it.
        control.Bind(property, control.GetResourceObservable(key));
    }
}
