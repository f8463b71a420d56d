/*
 * Builds the studio drawing toolbar entirely in code: it registers three stroke-width resources
 * and the button styles, then puts six button groups in a WrapPanel inside a rounded Border that
 * becomes the control's content. Commands, active flags, visibility and text are all wired by path
 * bindings against the data context, so the control keeps no drawing state of its own. Styles
 * match classes such as tool-button, nav-button and thickness-button, and an active class toggled
 * by bindings paints a button with the PrimaryColor resource. InitializeLayout adds its resources
 * and styles before calling the group builders, because the thickness buttons read those
 * resources.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using Material.Icons;
using Material.Icons.Avalonia;
using CallaVia.Studio.Converters;
using CallaVia.Studio.Domain.Draw;
using CallaVia.Studio.ViewModels;
using Avalonia.Input;

namespace CallaVia.Studio.Controls;

public partial class StudioModeToolbar : UserControl
{
    /// <summary>
    /// The alpha byte is zero, so this brush draws nothing. It is still a non-null brush, so a
    /// surface painted with it takes part in hit testing, unlike a null background.
    /// </summary>
    private static readonly IBrush TransparentBrush = new ImmutableSolidColorBrush(0x00FFFFFFu);

    private void InitializeLayout()
    {
        // With a null data context, the path bindings created below have no source until a data
        // context is assigned to this control.
        DataContext = null;
        // Stroke widths 4, 8 and 16 are stored as boxed doubles. CreateThicknessButton reads these
        // exact objects back, so they must be added before CreateThicknessGroup runs.
        Resources.Add("StudioThinStroke", 4d);
        Resources.Add("StudioMediumStroke", 8d);
        Resources.Add("StudioThickStroke", 16d);
        AddStyles();

        var root = new WrapPanel();
        // The root orientation follows the IsVerticalOrientation flag through the converter. Each
        // group also binds its width to the same flag in CreateGroup.
        root.Bind(WrapPanel.OrientationProperty, new Binding("IsVerticalOrientation") { Converter = BoolToOrientationConverter.Instance });
        root.Children.Add(CreateToolGroup());
        root.Children.Add(CreateColorGroup());
        root.Children.Add(CreateThicknessGroup());
        root.Children.Add(CreateHistoryGroup());
        root.Children.Add(CreatePageGroup());
        root.Children.Add(CreateTimerGroup());

        var frame = new Border
        {
            CornerRadius = new CornerRadius(16),
            Padding = new Thickness(8),
            Margin = new Thickness(8),
            Child = root
        };
        frame.Bind(Border.BackgroundProperty, new DynamicResourceExtension("WindowBackgroundColor"));
        Content = frame;
    }

    private void AddStyles()
    {
        // Tool buttons keep a 3-pixel transparent border, so turning the border PrimaryColor when
        // active does not change the button's size.
        Styles.Add(CreateStyle(x => x.OfType<Button>().Class("tool-button"),
            (Layoutable.WidthProperty, 80d),
            (Layoutable.HeightProperty, 80d),
            (Layoutable.MarginProperty, new Thickness(2)),
            (TemplatedControl.PaddingProperty, new Thickness(0)),
            (TemplatedControl.CornerRadiusProperty, new CornerRadius(16)),
            (TemplatedControl.BackgroundProperty, TransparentBrush),
            (TemplatedControl.BorderBrushProperty, TransparentBrush),
            (TemplatedControl.BorderThicknessProperty, new Thickness(3)),
            (ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
            (ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center)));
        // Passing true gives tool buttons a PrimaryColor border when active, as well as the
        // PrimaryColor background.
        AddStateStyles("tool-button", true);

        Styles.Add(CreateStyle(x => x.OfType<Button>().Class("nav-button"),
            (Layoutable.WidthProperty, 80d),
            (Layoutable.HeightProperty, 80d),
            (Layoutable.MarginProperty, new Thickness(2)),
            (TemplatedControl.PaddingProperty, new Thickness(0)),
            (TemplatedControl.CornerRadiusProperty, new CornerRadius(16)),
            (TemplatedControl.BackgroundProperty, TransparentBrush),
            (ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
            (ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center)));
        // Nav buttons only change background when active; their base style sets no border brush.
        AddStateStyles("nav-button", false);

        Styles.Add(CreateStyle(x => x.OfType<Button>().Class("color-button-wrapper"),
            (Layoutable.WidthProperty, 80d),
            (Layoutable.HeightProperty, 80d),
            (Layoutable.MarginProperty, new Thickness(2)),
            (TemplatedControl.BackgroundProperty, TransparentBrush),
            (TemplatedControl.BorderThicknessProperty, new Thickness(0)),
            (TemplatedControl.PaddingProperty, new Thickness(0)),
            (ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
            (ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center)));
        // Hover and press keep the color wrapper transparent, so only the inner swatch shows the
        // selected color.
        Styles.Add(CreateStyle(x => x.OfType<Button>().Class("color-button-wrapper").Class(":pointerover"),
            (TemplatedControl.BackgroundProperty, TransparentBrush)));
        Styles.Add(CreateStyle(x => x.OfType<Button>().Class("color-button-wrapper").Class(":pressed"),
            (TemplatedControl.BackgroundProperty, TransparentBrush)));

        // A 52-pixel square with a corner radius of 26 renders as a circle.
        Styles.Add(CreateStyle(x => x.OfType<Border>().Class("color-button"),
            (Layoutable.WidthProperty, 52d),
            (Layoutable.HeightProperty, 52d),
            (Border.CornerRadiusProperty, new CornerRadius(26)),
            (Border.BorderThicknessProperty, new Thickness(3)),
            (Border.BorderBrushProperty, TransparentBrush)));

        // This style matches the class that CreateToolbarFlyout adds to each flyout presenter. It
        // removes the presenter's padding, border and background, so the rounded Border inside the
        // flyout supplies the visible panel.
        Styles.Add(CreateStyle(x => x.OfType<FlyoutPresenter>().Class("toolbar-flyout"),
            (TemplatedControl.PaddingProperty, new Thickness(0)),
            (TemplatedControl.BackgroundProperty, TransparentBrush),
            (TemplatedControl.BorderBrushProperty, TransparentBrush),
            (TemplatedControl.BorderThicknessProperty, new Thickness(0)),
            (TemplatedControl.CornerRadiusProperty, new CornerRadius(0))));

        Styles.Add(CreateStyle(x => x.OfType<Button>().Class("thickness-button"),
            (Layoutable.WidthProperty, 80d),
            (Layoutable.HeightProperty, 80d),
            (Layoutable.MarginProperty, new Thickness(2)),
            (TemplatedControl.PaddingProperty, new Thickness(0)),
            (TemplatedControl.CornerRadiusProperty, new CornerRadius(12)),
            (TemplatedControl.BackgroundProperty, TransparentBrush),
            (TemplatedControl.BorderThicknessProperty, new Thickness(2)),
            (TemplatedControl.BorderBrushProperty, TransparentBrush),
            (ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
            (ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center)));
        AddStateStyles("thickness-button", true);

        // Stretching a transparent-background Border over the whole content area makes the full
        // button face hit-testable around the smaller icon.
        Styles.Add(CreateStyle(x => x.OfType<Border>().Class("icon-wrapper"),
            (Border.BackgroundProperty, TransparentBrush),
            (Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
            (Layoutable.VerticalAlignmentProperty, VerticalAlignment.Stretch)));
    }

    private void AddStateStyles(string buttonClass, bool activeBorder)
    {
        // For a given button class, this adds the active style, then the plain :pointerover and
        // :pressed styles that force a transparent background. The active-plus-hover and
        // active-plus-press styles come last so they restore PrimaryColor. Within this collection,
        // later matching styles take precedence, so reordering these entries would let hovering
        // hide the active highlight.
        var active = CreateStyle(x => x.OfType<Button>().Class(buttonClass).Class("active"),
            (TemplatedControl.BackgroundProperty, new DynamicResourceExtension("PrimaryColor")));
        if (activeBorder)
            active.Setters.Add(new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("PrimaryColor")));
        Styles.Add(active);

        Styles.Add(CreateStyle(x => x.OfType<Button>().Class(buttonClass).Class(":pointerover"),
            (TemplatedControl.BackgroundProperty, TransparentBrush)));
        Styles.Add(CreateStyle(x => x.OfType<Button>().Class(buttonClass).Class(":pressed"),
            (TemplatedControl.BackgroundProperty, TransparentBrush)));
        Styles.Add(CreateStyle(x => x.OfType<Button>().Class(buttonClass).Class("active").Class(":pointerover"),
            (TemplatedControl.BackgroundProperty, new DynamicResourceExtension("PrimaryColor"))));
        Styles.Add(CreateStyle(x => x.OfType<Button>().Class(buttonClass).Class("active").Class(":pressed"),
            (TemplatedControl.BackgroundProperty, new DynamicResourceExtension("PrimaryColor"))));
    }

    /// <summary>
    /// Each tuple becomes one Setter, in the order given. A value may be a plain value or a
    /// DynamicResourceExtension; the PrimaryColor setters use the latter.
    /// </summary>
    private static Style CreateStyle(Func<Selector?, Selector> selector, params (AvaloniaProperty Property, object Value)[] setters)
    {
        var style = new Style(selector);
        foreach (var (property, value) in setters)
            style.Setters.Add(new Setter(property, value));
        return style;
    }

    private WrapPanel CreateToolGroup()
    {
        var group = CreateGroup();

        // Pen, shape and select pass a fixed InkTool to the shared SetToolCommand. Each button
        // lights up from its own boolean flag.
        var pen = CreateToolButton("IsDrawingActive", "SetToolCommand", MaterialIconKind.Draw);
        pen.CommandParameter = InkTool.Pen;
        group.Children.Add(pen);

        var vectorEraser = CreateToolButton("IsEraserActive", "SetToolCommand", MaterialIconKind.Eraser);
        // The eraser's parameter is bound rather than fixed, so one button sends whichever eraser
        // variant CurrentEraserTool holds at click time.
        vectorEraser.Bind(Button.CommandParameterProperty, new Binding("CurrentEraserTool"));
        vectorEraser.Bind(ToolTip.TipProperty, new DynamicResourceExtension("ToolVectorEraser"));
        group.Children.Add(vectorEraser);

        // This checkbox appears only while the eraser is active. It writes back to
        // EraserDeletesElements through a two-way binding.
        var strokeEraser = new CheckBox { VerticalAlignment = VerticalAlignment.Center };
        strokeEraser.Bind(ContentControl.ContentProperty, new DynamicResourceExtension("ToolEraser"));
        strokeEraser.Bind(Visual.IsVisibleProperty, new Binding("IsEraserActive"));
        strokeEraser.Bind(ToggleButton.IsCheckedProperty, new Binding("EraserDeletesElements") { Mode = BindingMode.TwoWay });
        group.Children.Add(strokeEraser);

        var shape = CreateToolButton("IsShapeActive", "SetToolCommand", MaterialIconKind.Shape);
        shape.CommandParameter = InkTool.Shape;
        group.Children.Add(shape);

        var select = CreateToolButton("IsSelectionActive", "SetToolCommand", MaterialIconKind.CursorDefault);
        select.CommandParameter = InkTool.Select;
        group.Children.Add(select);

        // A null active path leaves the clear button without an active state; it only runs
        // ClearSlideCommand.
        group.Children.Add(CreateToolButton(null, "ClearSlideCommand", MaterialIconKind.Delete));
        return group;
    }

    private WrapPanel CreateColorGroup()
    {
        // The palette sits in a flyout, and its fixed 320-pixel width bounds how many color items
        // fit per row in the items panel.
        var palette = new ItemsControl
        {
            Width = 320,
            ItemsPanel = CreateColorPanelTemplate(),
            ItemTemplate = CreateColorButtonTemplate()
        };
        palette.Bind(ItemsControl.ItemsSourceProperty, new Binding("PresetColors"));

        var swatch = new Border
        {
            Width = 52,
            Height = 52,
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(3)
        };
        swatch.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("ForegroundColor"));
        // The swatch on the toolbar mirrors SelectedColorBrush, so it updates whenever the
        // selected color changes.
        swatch.Bind(Border.BackgroundProperty, new Binding("SelectedColorBrush"));

        var button = new Button
        {
            Flyout = CreateToolbarFlyout(palette),
            Content = swatch
        };
        button.Classes.Add("color-button-wrapper");

        var group = CreateGroup();
        group.Children.Add(button);
        return group;
    }

    private WrapPanel CreateThicknessGroup()
    {
        var options = new WrapPanel();
        // The second argument is only the size of the preview dot (10, 18 or 26 pixels). The
        // stroke width sent to the command comes from the named resource.
        options.Children.Add(CreateThicknessButton("StudioThinStroke", 10));
        options.Children.Add(CreateThicknessButton("StudioMediumStroke", 18));
        options.Children.Add(CreateThicknessButton("StudioThickStroke", 26));

        // No command is bound, so a click on this button only opens its flyout of thickness
        // options.
        var button = CreateNavButton(null, MaterialIconKind.FormatLineWeight);
        SetLabel(button, "DrawingLineThickness");
        button.Flyout = CreateToolbarFlyout(options);

        var group = CreateGroup();
        group.Children.Add(button);
        return group;
    }

    private WrapPanel CreateHistoryGroup()
    {
        var undo = CreateNavButton("UndoCommand", MaterialIconKind.Undo);
        SetLabel(undo, "Undo");

        var redo = CreateNavButton("RedoCommand", MaterialIconKind.Redo);
        SetLabel(redo, "Redo");

        var group = CreateGroup();
        group.Children.Add(undo);
        group.Children.Add(redo);
        return group;
    }

    private WrapPanel CreatePageGroup()
    {
        var group = CreateGroup();
        // The whole group, including the slide label, is hidden when HasMultipleSlides is false.
        group.Bind(Visual.IsVisibleProperty, new Binding("HasMultipleSlides"));
        group.Children.Add(CreateNavButton("PreviousSlideCommand", MaterialIconKind.ChevronLeft));
        group.Children.Add(CreateValueLabel("NavigationText"));
        group.Children.Add(CreateNavButton("NextSlideCommand", MaterialIconKind.ChevronRight));
        return group;
    }

    private WrapPanel CreateTimerGroup()
    {
        // The play and pause icons share one Panel cell. The negated binding ensures exactly one
        // of them is visible for any value of IsTimerRunning.
        var startIcon = CreateIcon(MaterialIconKind.Play, 40);
        startIcon.Bind(Visual.IsVisibleProperty, new Binding("!IsTimerRunning"));

        var pauseIcon = CreateIcon(MaterialIconKind.Pause, 40);
        pauseIcon.Bind(Visual.IsVisibleProperty, new Binding("IsTimerRunning"));

        var icons = new Panel();
        icons.Children.Add(startIcon);
        icons.Children.Add(pauseIcon);

        var toggle = new Button { Content = CreateIconWrapper(icons) };
        toggle.Classes.Add("nav-button");
        toggle.BindClass("active", new Binding("IsTimerRunning"), null);
        toggle.Bind(Button.CommandProperty, new Binding("ToggleTimerCommand"));
        // Enabling is driven by CanToggleTimer as well as the command binding.
        toggle.Bind(InputElement.IsEnabledProperty, new Binding("CanToggleTimer"));

        var group = CreateGroup();
        group.Children.Add(toggle);
        group.Children.Add(CreateNavButton("DecreaseTimerCommand", MaterialIconKind.Minus));
        group.Children.Add(CreateValueLabel("TimerText"));
        group.Children.Add(CreateNavButton("IncreaseTimerCommand", MaterialIconKind.Plus));
        return group;
    }

    private static WrapPanel CreateGroup()
    {
        var group = new WrapPanel { Margin = new Thickness(3) };
        // Group width depends on IsVerticalOrientation through the converter, which controls how
        // the WrapPanel wraps each group in either layout.
        group.Bind(Layoutable.WidthProperty, new Binding("IsVerticalOrientation") { Converter = BoolToToolbarGroupWidthConverter.Instance });
        return group;
    }

    private static Button CreateToolButton(string? activePath, string commandPath, MaterialIconKind kind)
    {
        var button = new Button();
        button.Classes.Add("tool-button");
        // Callers pass null for buttons that run a command but have no selected state.
        if (activePath != null)
            button.BindClass("active", new Binding(activePath), null);
        button.Bind(Button.CommandProperty, new Binding(commandPath));
        // Tool icons are 36 pixels, slightly smaller than the 40-pixel nav icons, leaving room
        // inside the 3-pixel active border.
        button.Content = CreateIconWrapper(CreateIcon(kind, 36));
        return button;
    }

    private static Button CreateNavButton(string? commandPath, MaterialIconKind kind)
    {
        var button = new Button();
        button.Classes.Add("nav-button");
        if (commandPath != null)
            button.Bind(Button.CommandProperty, new Binding(commandPath));
        button.Content = CreateIconWrapper(CreateIcon(kind, 40));
        return button;
    }

    private Button CreateThicknessButton(string resourceKey, double dotSize)
    {
        // The button's CommandParameter is the same object stored in Resources, and the
        // active-class binding compares SelectedThickness against it. Stroke widths and dot sizes
        // must stay in step with the three resources added in InitializeLayout.
        var thickness = Resources[resourceKey];

        // The CommandParameter is set once and never rebound, so each button always sends its own
        // stroke-width object.
        var button = new Button { CommandParameter = thickness };
        button.Classes.Add("thickness-button");
        button.BindClass("active", new Binding("SelectedThickness")
        {
            Converter = EqualityConverter.Instance,
            ConverterParameter = thickness
        }, null);
        button.Bind(Button.CommandProperty, new Binding("SetThicknessCommand"));

        var dot = new Avalonia.Controls.Shapes.Ellipse { Width = dotSize, Height = dotSize };
        dot.Bind(Avalonia.Controls.Shapes.Shape.FillProperty, new DynamicResourceExtension("ForegroundColor"));
        button.Content = dot;
        return button;
    }

    private static Flyout CreateToolbarFlyout(Control content)
    {
        var panel = new Border
        {
            Padding = new Thickness(8),
            CornerRadius = new CornerRadius(16),
            Child = content
        };
        panel.Bind(Border.BackgroundProperty, new DynamicResourceExtension("WindowBackgroundColor"));

        // The flyout opens below its button, aligned to the button's left edge. It adds the
        // presenter class that the toolbar-flyout style targets.
        var flyout = new Flyout
        {
            Placement = PlacementMode.BottomEdgeAlignedLeft,
            Content = panel
        };
        flyout.FlyoutPresenterClasses.Add("toolbar-flyout");
        return flyout;
    }

    private static Border CreateValueLabel(string textPath)
    {
        var text = new TextBlock
        {
            FontSize = 18,
            FontWeight = FontWeight.Bold,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        text.Bind(TextBlock.TextProperty, new Binding(textPath));
        text.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("ForegroundColor"));

        // The 80-pixel height and minimum width match the 80-pixel buttons, so a label lines up
        // with its neighbours. The horizontal padding lets longer text widen the label rather than
        // clip.
        return new Border
        {
            Padding = new Thickness(8, 0, 8, 0),
            Height = 80,
            MinWidth = 80,
            Child = text
        };
    }

    private static Border CreateIconWrapper(Control child)
    {
        var wrapper = new Border { Child = child };
        wrapper.Classes.Add("icon-wrapper");
        return wrapper;
    }

    private static MaterialIcon CreateIcon(MaterialIconKind kind, double size)
    {
        var icon = new MaterialIcon { Kind = kind, Width = size, Height = size };
        // The icon color is resolved as a dynamic resource, so icons follow a later change of
        // ForegroundColor.
        icon.Bind(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("ForegroundColor"));
        return icon;
    }

    private static void SetLabel(Button button, string resourceKey)
    {
        // One resource key feeds both the accessible name and the tooltip, so screen-reader text
        // and hover text always agree.
        button.Bind(AutomationProperties.NameProperty, new DynamicResourceExtension(resourceKey));
        button.Bind(ToolTip.TipProperty, new DynamicResourceExtension(resourceKey));
    }
}
