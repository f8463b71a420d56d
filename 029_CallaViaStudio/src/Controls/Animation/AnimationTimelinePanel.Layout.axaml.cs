/*
 * Builds the animation timeline panel's visual tree in code: a toolbar row sits above a body grid
 * that holds track labels, a resizable splitter and a scrolling timeline canvas.
 * InitializeComponent adds the panel-level styles, then builds the toolbar and the body,
 * registering named elements in one shared NameScope that is attached to the control and completed
 * only after both parts exist. Data comes through reflection binding paths (Rows, Scene, Playback,
 * HasRows, IsAutoKeyEnabled) resolved against the DataContext. Colours, heights and texts come
 * from dynamic resources, so they follow theme and language changes.
 */
using Avalonia;
using Avalonia.Animation;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using Material.Icons;
using Material.Icons.Avalonia;
using CallaVia.Studio.Controls.Animation.Timeline;
using CallaVia.Studio.ViewModels.Animation;

namespace CallaVia.Studio.Controls.Animation;

public partial class AnimationTimelinePanel : UserControl
{
    /// <summary>
    /// The order matters: styles are added before any child exists, so they match on first layout.
    /// Every Register call happens inside the two builders before Complete seals the scope.
    /// NameScope.Register throws on a name already taken, so each registered name must stay unique
    /// across toolbar and body. The "Auto,*" rows let the toolbar take its resource-bound height
    /// while the body fills the rest.
    /// </summary>
    private void InitializeComponent()
    {
        var nameScope = new NameScope();

        Focusable = true;
        UseLayoutRounding = true;

        AddPanelStyles();

        var root = new Grid { RowDefinitions = new RowDefinitions("Auto,*") };
        Content = root;

        var toolbar = BuildEditorToolbar(nameScope);
        Grid.SetRow(toolbar, 0);
        root.Children.Add(toolbar);

        var body = BuildTimelineBody(nameScope);
        Grid.SetRow(body, 1);
        root.Children.Add(body);

        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    private void AddPanelStyles()
    {
        // Toolbar icon buttons are square: width follows the row height.
        var iconButtonStyle = new Style(x => Selectors.Or(
            x.OfType<Border>().Name("EditorToolbar").Descendant().OfType<Button>().Class("icon"),
            x.OfType<Border>().Name("EditorToolbar").Descendant().OfType<ToggleButton>().Class("icon")));
        // Binding Width to the button's own Bounds.Height makes icon buttons square. With a
        // 32-pixel toolbar row, the stretched height is 32, so the width becomes 32.
        iconButtonStyle.Setters.Add(new Setter(Layoutable.WidthProperty,
            new ReflectionBinding("Bounds.Height") { RelativeSource = new RelativeSource(RelativeSourceMode.Self) }));
        iconButtonStyle.Setters.Add(new Setter(Layoutable.MarginProperty, new Thickness(0)));
        // NaN clears any fixed height, so Stretch lets the button take the full row height that
        // the width binding then copies.
        iconButtonStyle.Setters.Add(new Setter(Layoutable.HeightProperty, double.NaN));
        iconButtonStyle.Setters.Add(new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Stretch));
        Styles.Add(iconButtonStyle);

        // Rows are transparent with only a bottom hairline, so stacked rows read as a ruled list.
        var rowStyle = new Style(x => x.OfType<Border>().Class("timeline-row"));
        rowStyle.Setters.Add(new Setter(Border.BackgroundProperty, new ImmutableSolidColorBrush(Colors.Transparent)));
        rowStyle.Setters.Add(new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("BorderColor")));
        rowStyle.Setters.Add(new Setter(Border.BorderThicknessProperty, new Thickness(0, 0, 0, 1)));
        rowStyle.Setters.Add(new Setter(Layoutable.MarginProperty, new Thickness(0)));
        rowStyle.Setters.Add(new Setter(Border.CornerRadiusProperty, new CornerRadius(0)));
        // Clearing Transitions makes hover and selection backgrounds switch instantly rather than
        // animating.
        rowStyle.Setters.Add(new Setter(Animatable.TransitionsProperty, null));
        Styles.Add(rowStyle);

        var rowHoverStyle = new Style(x => x.OfType<Border>().Class("timeline-row").Class(":pointerover"));
        rowHoverStyle.Setters.Add(new Setter(Border.BackgroundProperty,
            new DynamicResourceExtension("SubtleHoverBackgroundColor")));
        Styles.Add(rowHoverStyle);

        // This style is added after the hover style and sets the same property with an equally
        // specific selector, so a selected row keeps its selection background while hovered.
        var rowSelectedStyle = new Style(x => x.OfType<Border>().Class("timeline-row").Class("selected"));
        rowSelectedStyle.Setters.Add(new Setter(Border.BackgroundProperty, new DynamicResourceExtension("PrimaryColor10")));
        Styles.Add(rowSelectedStyle);

        // Phase colours are fixed literals rather than theme resources, so they look the same in
        // every theme.
        Styles.Add(CreatePhaseStyle("phase-entry", "#4FC3F7"));
        Styles.Add(CreatePhaseStyle("phase-emphasis", "#FFCA28"));
        Styles.Add(CreatePhaseStyle("phase-exit", "#EF5350"));
    }

    private static Style CreatePhaseStyle(string className, string color)
    {
        // The selector matches any Border carrying the class, not only timeline rows.
        var style = new Style(x => x.OfType<Border>().Class(className));
        // Color.Parse throws on a malformed colour string, so a bad literal fails as soon as the
        // panel is built.
        style.Setters.Add(new Setter(Border.BackgroundProperty, new ImmutableSolidColorBrush(Color.Parse(color))));
        return style;
    }

    private Border BuildEditorToolbar(NameScope nameScope)
    {
        var toolbar = new Border
        {
            Name = "EditorToolbar",
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(0)
        };
        nameScope.Register("EditorToolbar", toolbar);
        // The toolbar height comes from a resource, and the icon buttons derive their width from
        // it through the square-button style.
        toolbar.Bind(Layoutable.HeightProperty, new DynamicResourceExtension("BottomDockToolbarRowHeight"));
        toolbar.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("BorderColor"));

        // Horizontal scrolling keeps every button reachable when the panel is narrow. Vertical
        // scrolling is disabled so the content is measured at exactly the toolbar height, which
        // the stretched icon buttons need.
        var scroll = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled
        };
        toolbar.Child = scroll;

        var items = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 0,
            VerticalAlignment = VerticalAlignment.Stretch
        };
        scroll.Content = items;

        // An empty, named slot that can be found through the name scope and filled with content
        // later.
        var transportHost = new Border
        {
            Name = "TransportHost",
            VerticalAlignment = VerticalAlignment.Stretch
        };
        nameScope.Register("TransportHost", transportHost);
        items.Children.Add(transportHost);

        var addButton = ConfigureIconButton(new Button(), "AnimationAdd", "AnimationAddHint", MaterialIconKind.Plus);
        // RegisterNamed sets both Name and the scope entry, so the button can be found by name and
        // targeted by name-based selectors.
        RegisterNamed(nameScope, addButton, "AddAnimationButton");
        addButton.Click += OnAddAnimationClick;
        items.Children.Add(addButton);

        items.Children.Add(CreateVerticalSeparator());

        var autoKeyToggle = ConfigureIconButton(new ToggleButton(), "AnimationAutoKey", "AnimationAutoKeyHint", MaterialIconKind.Key);
        // TwoWay lets the toggle both show and change IsAutoKeyEnabled on the DataContext.
        autoKeyToggle.Bind(ToggleButton.IsCheckedProperty,
            new ReflectionBinding("IsAutoKeyEnabled") { Mode = BindingMode.TwoWay });
        items.Children.Add(autoKeyToggle);

        var editButton = ConfigureIconButton(new Button(), "AnimationEntrySettings", "AnimationEntrySettings", MaterialIconKind.Cog);
        RegisterNamed(nameScope, editButton, "EditAnimationButton");
        editButton.Click += OnEditAnimationClick;
        items.Children.Add(editButton);

        // The synchronize and remove buttons are only registered by name here, so they can be
        // found through the scope.
        var synchronizeButton = ConfigureIconButton(new Button(), "AnimationSynchronizeHint", "AnimationSynchronizeHint", MaterialIconKind.Sync);
        RegisterNamed(nameScope, synchronizeButton, "SynchronizeButton");
        items.Children.Add(synchronizeButton);

        var removeButton = ConfigureIconButton(new Button(), "AnimationRemove", "AnimationRemove", MaterialIconKind.Delete);
        RegisterNamed(nameScope, removeButton, "RemoveAnimationButton");
        items.Children.Add(removeButton);

        items.Children.Add(CreateVerticalSeparator());

        var zoomGroup = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 0,
            VerticalAlignment = VerticalAlignment.Stretch
        };
        items.Children.Add(zoomGroup);

        var zoomOutButton = ConfigureIconButton(new Button(), "TimelineZoomOutHint", "TimelineZoomOutHint", MaterialIconKind.MagnifyMinus);
        zoomOutButton.Click += OnZoomOutClick;
        zoomGroup.Children.Add(zoomOutButton);

        var zoomFitButton = ConfigureIconButton(new Button(), "TimelineZoomFitHint", "TimelineZoomFitHint", MaterialIconKind.FitToScreen);
        zoomFitButton.Click += OnZoomFitClick;
        zoomGroup.Children.Add(zoomFitButton);

        var zoomInButton = ConfigureIconButton(new Button(), "TimelineZoomInHint", "TimelineZoomInHint", MaterialIconKind.MagnifyPlus);
        zoomInButton.Click += OnZoomInClick;
        zoomGroup.Children.Add(zoomInButton);

        return toolbar;
    }

    /// <summary>
    /// Three columns: labels start at 240 pixels and are limited to 180–480, the splitter column
    /// sizes to the splitter, and the canvas takes all remaining width.
    /// </summary>
    private Grid BuildTimelineBody(NameScope nameScope)
    {
        var body = new Grid();
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(240), MinWidth = 180, MaxWidth = 480 });
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });

        // The 24-pixel first row holds the labels header and the star row holds the scrollable
        // label list.
        var labelsColumn = new Grid { RowDefinitions = new RowDefinitions("24,*") };
        Grid.SetColumn(labelsColumn, 0);
        body.Children.Add(labelsColumn);

        var labelsHeader = new Border { BorderThickness = new Thickness(0, 0, 0, 1) };
        Grid.SetRow(labelsHeader, 0);
        labelsHeader.Bind(Border.BackgroundProperty, new DynamicResourceExtension("WindowBackgroundColor"));
        labelsHeader.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("BorderColor"));
        labelsColumn.Children.Add(labelsHeader);

        var headerGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        labelsHeader.Child = headerGrid;

        var headerText = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 8, 0)
        };
        headerText.Bind(TextBlock.TextProperty, new DynamicResourceExtension("RightTabAnimation"));
        headerGrid.Children.Add(headerText);

        // Horizontal scrolling is disabled so labels fit the column width. The vertical bar is
        // hidden, but the offset can still change, and only the canvas scroller shows bars.
        var labelsScroll = new ScrollViewer
        {
            Name = "LabelsScroll",
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Hidden
        };
        nameScope.Register("LabelsScroll", labelsScroll);
        Grid.SetRow(labelsScroll, 1);
        labelsColumn.Children.Add(labelsScroll);

        var labelsList = new ItemsControl { Name = "LabelsList" };
        nameScope.Register("LabelsList", labelsList);
        // The labels list and the canvas both bind to Rows, so they show the same rows in the same
        // order.
        labelsList.Bind(ItemsControl.ItemsSourceProperty, new ReflectionBinding("Rows"));
        // Each AnimationTimelineRow item is turned into a control by BuildLabelRow.
        labelsList.ItemTemplate = new FuncDataTemplate<AnimationTimelineRow>((row, _) => BuildLabelRow(row));
        labelsScroll.Content = labelsList;

        // PreviousAndNext resizes columns 0 and 2 while dragging. Column 0's MinWidth and MaxWidth
        // limit how far the drag can go.
        var splitter = new GridSplitter
        {
            Width = 5,
            Background = new ImmutableSolidColorBrush(Colors.Transparent),
            ResizeDirection = GridResizeDirection.Columns,
            ResizeBehavior = GridResizeBehavior.PreviousAndNext
        };
        Grid.SetColumn(splitter, 1);
        body.Children.Add(splitter);

        // A 1-pixel visible line centred in the 5-pixel splitter. Hit testing is off so pointer
        // presses fall through to the splitter.
        var splitterLine = new Border
        {
            Width = 1,
            HorizontalAlignment = HorizontalAlignment.Center,
            IsHitTestVisible = false
        };
        Grid.SetColumn(splitterLine, 1);
        splitterLine.Bind(Border.BackgroundProperty, new DynamicResourceExtension("BorderColor"));
        body.Children.Add(splitterLine);

        // Hidden, non-hit-testable overlay in the labels column. It never blocks pointer input,
        // and its top alignment means its vertical place is measured from the top edge.
        var reorderIndicator = new Border
        {
            Name = "ReorderIndicator",
            Height = 2,
            VerticalAlignment = VerticalAlignment.Top,
            IsVisible = false,
            IsHitTestVisible = false
        };
        nameScope.Register("ReorderIndicator", reorderIndicator);
        Grid.SetColumn(reorderIndicator, 0);
        reorderIndicator.Bind(Border.BackgroundProperty, new DynamicResourceExtension("PrimaryColor"));
        body.Children.Add(reorderIndicator);

        // A floating label overlay for reordering. Its TextBlock is unnamed, so it is reached
        // through the ghost's Child. MaxWidth and ellipsis trimming keep long names inside the
        // 240-pixel default column.
        var reorderGhost = new Border
        {
            Name = "ReorderGhost",
            Height = 28,
            MaxWidth = 210,
            Padding = new Thickness(8, 4, 8, 4),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Opacity = 0.85,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            IsVisible = false,
            IsHitTestVisible = false,
            Child = new TextBlock
            {
                FontSize = 12,
                TextTrimming = TextTrimming.CharacterEllipsis
            }
        };
        nameScope.Register("ReorderGhost", reorderGhost);
        Grid.SetColumn(reorderGhost, 0);
        reorderGhost.Bind(Border.BackgroundProperty, new DynamicResourceExtension("CardBackgroundColor"));
        reorderGhost.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("BorderColor"));
        body.Children.Add(reorderGhost);

        var canvasScroll = new ScrollViewer
        {
            Name = "CanvasScroll",
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };
        nameScope.Register("CanvasScroll", canvasScroll);
        Grid.SetColumn(canvasScroll, 2);
        // Scroll changes on the canvas are routed to OnCanvasScrollChanged.
        canvasScroll.ScrollChanged += OnCanvasScrollChanged;
        body.Children.Add(canvasScroll);

        var canvas = new AnimationTimelineCanvas { Name = "Canvas" };
        nameScope.Register("Canvas", canvas);
        // The canvas takes rows, scene and playback state from the same DataContext as the labels
        // list.
        canvas.Bind(AnimationTimelineCanvas.RowsProperty, new ReflectionBinding("Rows"));
        canvas.Bind(AnimationTimelineCanvas.SceneProperty, new ReflectionBinding("Scene"));
        canvas.Bind(AnimationTimelineCanvas.PlaybackProperty, new ReflectionBinding("Playback"));
        canvasScroll.Content = canvas;

        var emptyHint = new StackPanel
        {
            Spacing = 6,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false
        };
        // Spanning all three columns centres the hint over the whole body.
        Grid.SetColumn(emptyHint, 0);
        Grid.SetColumnSpan(emptyHint, 3);
        // The "!" prefix negates HasRows, so the hint shows only when there are no rows. Hit
        // testing is off so it never blocks the controls beneath it.
        emptyHint.Bind(IsVisibleProperty, new ReflectionBinding("!HasRows"));
        body.Children.Add(emptyHint);

        var emptyIcon = new MaterialIcon
        {
            Kind = MaterialIconKind.MotionPlayOutline,
            Width = 28,
            Height = 28,
            Opacity = 0.5
        };
        emptyIcon.Bind(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("MutedColor"));
        emptyHint.Children.Add(emptyIcon);

        var emptyText = new TextBlock
        {
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 420
        };
        // Caption and Muted classes give the text its styling from styles matching those classes.
        emptyText.Classes.Add("Caption");
        emptyText.Classes.Add("Muted");
        emptyText.Bind(TextBlock.TextProperty, new DynamicResourceExtension("TimelineEmptyHint"));
        emptyHint.Children.Add(emptyText);

        return body;
    }

    /// <summary>
    /// Returning T keeps the concrete type, so a ToggleButton passed in comes back as a
    /// ToggleButton for further binding. The "icon" class is what the square-button style matches.
    /// Automation name and tooltip are separate resource keys, although several callers pass the
    /// same key for both.
    /// </summary>
    private static T ConfigureIconButton<T>(T button, string automationNameKey, string toolTipKey, MaterialIconKind kind)
        where T : Button
    {
        button.Classes.Add("icon");
        button.Bind(AutomationProperties.NameProperty, new DynamicResourceExtension(automationNameKey));
        button.Bind(ToolTip.TipProperty, new DynamicResourceExtension(toolTipKey));
        button.Content = new MaterialIcon { Kind = kind };
        return button;
    }

    private static Border CreateVerticalSeparator()
    {
        // The separator has no size or colour of its own; it depends entirely on a style matching
        // "separator-v".
        var separator = new Border();
        separator.Classes.Add("separator-v");
        return separator;
    }

    private static void RegisterNamed(NameScope nameScope, Control control, string name)
    {
        // Setting Name before registering keeps the control's own name and its scope entry the
        // same.
        control.Name = name;
        nameScope.Register(name, control);
    }
}
