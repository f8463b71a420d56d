/*
 * Builds the tool options bar in code. It adds local styles and resources, then a grid whose
 * horizontally scrolling row holds undo/redo, the current tool's icon and title, and one option
 * group per tool, each shown through a binding to a flag on the DataContext. All bindings are
 * reflection paths, so they resolve against whatever DataContext the control receives. Named
 * elements go into one NameScope, which is attached and completed only after every element exists.
 * Small helpers build the labels, value readouts, color pickers, thickness sliders and combo
 * items.
 */
using System.Linq;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.VisualTree;
using Material.Icons;
using Material.Icons.Avalonia;
using CallaVia.Studio.Domain;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Helpers;
using CallaVia.Studio.Models;
using CallaVia.Studio.ViewModels;

namespace CallaVia.Studio.Controls.Layout;

public partial class ToolOptionsBar : UserControl
{
    private ScrollViewer ToolOptionsScroll = null!;
    private MaterialIcon ToolIcon = null!;
    private TextBlock ToolTitle = null!;

    private void InitializeComponent()
    {
        var nameScope = new NameScope();

        T Named<T>(T element, string name) where T : StyledElement
        {
            element.Name = name;
            nameScope.Register(name, element);
            return element;
        }

        Resources["SliderPreContentMargin"] = new GridLength(1, GridUnitType.Star);
        Resources["SliderPostContentMargin"] = new GridLength(1, GridUnitType.Star);

        Styles.Add(new Style(x => x.OfType<Button>().Class("icon"))
        {
            Setters =
            {
                new Setter(Layoutable.WidthProperty, new ReflectionBinding("Bounds.Height") { RelativeSource = new RelativeSource(RelativeSourceMode.Self) }),
                new Setter(Layoutable.HeightProperty, double.NaN),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Stretch)
            }
        });
        Styles.Add(new Style(x => x.OfType<StackPanel>().Class("group"))
        {
            Setters =
            {
                new Setter(StackPanel.OrientationProperty, Orientation.Horizontal),
                new Setter(StackPanel.SpacingProperty, 8d),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Stretch)
            }
        });
        Styles.Add(new Style(x => x.OfType<StackPanel>().Class("group").Child().Is<Control>())
        {
            Setters =
            {
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center)
            }
        });
        Styles.Add(new Style(x => Selectors.Or(
            x.OfType<StackPanel>().Class("group").Child().OfType<Button>().Class("icon"),
            x.OfType<StackPanel>().Class("group").Child().OfType<Border>().Class("separator-v")))
        {
            Setters =
            {
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Stretch)
            }
        });
        Styles.Add(new Style(x => x.OfType<ComboBox>())
        {
            Setters =
            {
                new Setter(Layoutable.HeightProperty, 28d),
                new Setter(Layoutable.MinHeightProperty, 28d),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(8, 0, 0, 0)),
                new Setter(ComboBox.VerticalContentAlignmentProperty, VerticalAlignment.Center)
            }
        });
        Styles.Add(new Style(x => x.OfType<CheckBox>())
        {
            Setters =
            {
                new Setter(TemplatedControl.PaddingProperty, new Thickness(4, 0, 0, 0)),
                new Setter(TemplatedControl.FontSizeProperty, 12d),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(2)),
                new Setter(TemplatedControl.TemplateProperty, new FuncControlTemplate<CheckBox>((_, scope) => BuildCheckBoxTemplate(scope)))
            }
        });
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("option-label"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 12d),
                new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("MutedColor")),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center)
            }
        });
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("option-value"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 12d),
                new Setter(Layoutable.MinWidthProperty, 28d),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center)
            }
        });
        Styles.Add(new Style(x => x.OfType<Slider>())
        {
            Setters =
            {
                new Setter(Layoutable.WidthProperty, 120d),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center)
            }
        });
        Styles.Add(new Style(x => x.OfType<ColorPicker>())
        {
            Setters =
            {
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
                new Setter(Layoutable.WidthProperty, 16d),
                new Setter(Layoutable.MinWidthProperty, 16d),
                new Setter(Layoutable.HeightProperty, 16d),
                new Setter(Layoutable.MinHeightProperty, 16d),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(8)),
                new Setter(ColorPicker.ContentProperty, new FuncTemplate<Control>(BuildColorPreviewTemplate))
            }
        });
        Styles.Add(new Style(x => x.OfType<ColorPicker>().Template().OfType<DropDownButton>())
        {
            Setters =
            {
                new Setter(Layoutable.MinWidthProperty, 0d),
                new Setter(Layoutable.MinHeightProperty, 0d),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                new Setter(TemplatedControl.TemplateProperty, new FuncControlTemplate<DropDownButton>((_, scope) => BuildContentPresenterTemplate(scope)))
            }
        });
        Styles.Add(new Style(x => x.OfType<ColorPicker>().Template().OfType<DropDownButton>().Class(":pointerover")
            .Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters =
            {
                new Setter(ContentPresenter.BorderBrushProperty, new DynamicResourceExtension("BorderColor60")),
                new Setter(ContentPresenter.BorderThicknessProperty, new Thickness(1))
            }
        });
        Styles.Add(new Style(x => x.OfType<ColorPicker>().Template().OfType<DropDownButton>().Class(":focus-visible")
            .Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters =
            {
                new Setter(ContentPresenter.BorderBrushProperty, new DynamicResourceExtension("PrimaryColor")),
                new Setter(ContentPresenter.BorderThicknessProperty, new Thickness(2))
            }
        });

        var root = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            HorizontalAlignment = HorizontalAlignment.Left
        };
        root.Bind(IsEnabledProperty, new ReflectionBinding("IsEditingEnabled"));
        Content = root;

        var scroll = ToolOptionsScroll = Named(new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled
        }, "ToolOptionsScroll");
        root.Children.Add(scroll);

        var options = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 0,
            Margin = new Thickness(0),
            VerticalAlignment = VerticalAlignment.Stretch
        };
        scroll.Content = options;

        // Undo / redo
        var history = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 0 };
        options.Children.Add(history);

        var undoButton = Named(new Button { Classes = { "icon" } }, "UndoButton");
        undoButton.Bind(IsEnabledProperty, new ReflectionBinding("Project.CanUndo"));
        undoButton.Bind(Button.CommandProperty, new ReflectionBinding("Project.UndoCommand"));
        BindResource(undoButton, ToolTip.TipProperty, "UndoTooltip");
        BindResource(undoButton, AutomationProperties.NameProperty, "UndoTooltip");
        undoButton.Content = new MaterialIcon { Kind = MaterialIconKind.Undo, Width = 18, Height = 18 };
        history.Children.Add(undoButton);

        var redoButton = Named(new Button { Classes = { "icon" } }, "RedoButton");
        redoButton.Bind(IsEnabledProperty, new ReflectionBinding("Project.CanRedo"));
        redoButton.Bind(Button.CommandProperty, new ReflectionBinding("Project.RedoCommand"));
        BindResource(redoButton, ToolTip.TipProperty, "RedoTooltip");
        BindResource(redoButton, AutomationProperties.NameProperty, "RedoTooltip");
        redoButton.Content = new MaterialIcon { Kind = MaterialIconKind.Redo, Width = 18, Height = 18 };
        history.Children.Add(redoButton);

        history.Children.Add(Named(new Border { Classes = { "separator-v" } }, "HistorySeparator"));

        // Current tool
        var toolGroup = new StackPanel { Classes = { "group" }, Margin = new Thickness(12, 0, 12, 0) };
        options.Children.Add(toolGroup);

        var toolIcon = ToolIcon = Named(new MaterialIcon { Kind = MaterialIconKind.Selection, Width = 18, Height = 18 }, "ToolIcon");
        BindResource(toolIcon, TemplatedControl.ForegroundProperty, "PrimaryColor");
        toolGroup.Children.Add(toolIcon);

        toolGroup.Children.Add(ToolTitle = Named(new TextBlock
        {
            FontSize = 12,
            FontWeight = FontWeight.Normal,
            VerticalAlignment = VerticalAlignment.Center
        }, "ToolTitle"));

        var mediaSeparator = new Border { Classes = { "separator-v" } };
        mediaSeparator.Bind(IsVisibleProperty, new ReflectionBinding("IsMediaSelectionVisible"));
        options.Children.Add(mediaSeparator);

        var mediaSelection = new MediaSelectionControls();
        mediaSelection.Bind(DataContextProperty, new ReflectionBinding("Workspace.MediaSelection"));
        options.Children.Add(mediaSelection);

        // Freehand drawing
        var freehand = Named(new StackPanel { Classes = { "group" } }, "FreehandOptions");
        freehand.Bind(IsVisibleProperty, new ReflectionBinding("IsFreehandToolActive"));
        options.Children.Add(freehand);

        var presets = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 0,
            VerticalAlignment = VerticalAlignment.Stretch
        };
        freehand.Children.Add(presets);

        var pencilButton = new Button { Classes = { "icon" }, Content = new MaterialIcon { Kind = MaterialIconKind.Pencil } };
        pencilButton.Click += OnPresetPencilClick;
        BindResource(pencilButton, ToolTip.TipProperty, "DrawingPencilStyle");
        presets.Children.Add(pencilButton);

        var penButton = new Button { Classes = { "icon" }, Content = new MaterialIcon { Kind = MaterialIconKind.Feather } };
        penButton.Click += OnPresetPenClick;
        BindResource(penButton, ToolTip.TipProperty, "DrawingPenStyle");
        presets.Children.Add(penButton);

        var markerButton = new Button { Classes = { "icon" }, Content = new MaterialIcon { Kind = MaterialIconKind.Marker } };
        markerButton.Click += OnPresetMarkerClick;
        BindResource(markerButton, ToolTip.TipProperty, "DrawingMarkerStyle");
        presets.Children.Add(markerButton);

        presets.Children.Add(new Border { Classes = { "separator-v" } });

        freehand.Children.Add(OptionLabel("ToolOptionsColor"));
        freehand.Children.Add(ColorOption("DrawingSettings.ColorHex"));
        freehand.Children.Add(OptionLabel("ToolOptionsThickness"));
        freehand.Children.Add(ThicknessSlider(10, 1));
        freehand.Children.Add(OptionValue("DrawingSettings.Thickness", "{0:F0}"));

        var pressureStroke = Named(new CheckBox(), "PressureStrokeCheckBox");
        pressureStroke.Bind(ToggleButton.IsCheckedProperty, new ReflectionBinding("DrawingSettings.UsePressureStroke") { Mode = BindingMode.TwoWay });
        BindResource(pressureStroke, ContentControl.ContentProperty, "DrawingPressureStroke");
        BindResource(pressureStroke, ToolTip.TipProperty, "DrawingPressureStrokeTooltip");
        freehand.Children.Add(pressureStroke);

        // Geometric shapes
        var shapes = Named(new StackPanel { Classes = { "group" }, Margin = new Thickness(8, 0, 8, 0) }, "ShapeOptions");
        shapes.Bind(IsVisibleProperty, new ReflectionBinding("IsShapeToolActive"));
        options.Children.Add(shapes);

        var shapeKind = new ComboBox { Width = 170 };
        shapeKind.Bind(SelectingItemsControl.SelectedValueProperty, new ReflectionBinding("DrawingSettings.ShapeKind") { Mode = BindingMode.TwoWay });
        shapeKind.SelectedValueBinding = new ReflectionBinding("Tag");
        BindResource(shapeKind, ToolTip.TipProperty, "GeometricShapeKind");
        shapeKind.Items.Add(Item("GeometricShapeRectangle", GeometricShapeKind.Rectangle));
        shapeKind.Items.Add(Item("GeometricShapeRoundRectangle", GeometricShapeKind.RoundRectangle));
        shapeKind.Items.Add(Item("GeometricShapeEllipse", GeometricShapeKind.Ellipse));
        shapeKind.Items.Add(Item("GeometricShapeTriangle", GeometricShapeKind.Triangle));
        shapeKind.Items.Add(Item("GeometricShapeParallelogram", GeometricShapeKind.Parallelogram));
        shapeKind.Items.Add(Item("GeometricShapeTrapezoid", GeometricShapeKind.Trapezoid));
        shapeKind.Items.Add(Item("GeometricShapeBullet", GeometricShapeKind.Bullet));
        shapeKind.Items.Add(Item("GeometricShapeDonut", GeometricShapeKind.Donut));
        shapeKind.Items.Add(Item("GeometricShapeRing", GeometricShapeKind.Ring));
        shapeKind.Items.Add(Item("GeometricShapeDiagonalStripe", GeometricShapeKind.DiagonalStripe));
        shapeKind.Items.Add(Item("GeometricShapePlus", GeometricShapeKind.Plus));
        shapeKind.Items.Add(Item("GeometricShapeChevron", GeometricShapeKind.Chevron));
        shapeKind.Items.Add(Item("GeometricShapeSliver", GeometricShapeKind.Sliver));
        shapes.Children.Add(shapeKind);

        shapes.Children.Add(OptionLabel("GeometricOutlineColor"));
        shapes.Children.Add(ColorOption("DrawingSettings.ColorHex"));
        shapes.Children.Add(OptionLabel("ToolOptionsThickness"));
        shapes.Children.Add(ThicknessSlider(0, 0));
        shapes.Children.Add(OptionValue("DrawingSettings.Thickness", "{0:F0}"));

        var noFill = new CheckBox();
        BindResource(noFill, ContentControl.ContentProperty, "GeometricNoFill");
        noFill.Bind(ToggleButton.IsCheckedProperty, new ReflectionBinding("DrawingSettings.ShapeNoFill") { Mode = BindingMode.TwoWay });
        shapes.Children.Add(noFill);

        var fill = new StackPanel { Classes = { "group" } };
        fill.Bind(IsVisibleProperty, new ReflectionBinding("DrawingSettings.ShapeHasFill"));
        fill.Children.Add(OptionLabel("GeometricFillColor"));
        fill.Children.Add(ColorOption("DrawingSettings.FillColorHex"));
        shapes.Children.Add(fill);

        // Lines
        var lines = Named(new StackPanel { Classes = { "group" }, Margin = new Thickness(8, 0, 8, 0) }, "LineOptions");
        lines.Bind(IsVisibleProperty, new ReflectionBinding("IsLineToolActive"));
        options.Children.Add(lines);

        var lineRouting = new ComboBox { Width = 140 };
        lineRouting.Bind(SelectingItemsControl.SelectedValueProperty, new ReflectionBinding("DrawingSettings.LineRouting") { Mode = BindingMode.TwoWay });
        lineRouting.SelectedValueBinding = new ReflectionBinding("Tag");
        BindResource(lineRouting, ToolTip.TipProperty, "GeometricLineRouting");
        lineRouting.Items.Add(Item("GeometricLineStraight", GeometricLineRouting.Straight));
        lineRouting.Items.Add(Item("GeometricLineCurved", GeometricLineRouting.Curved));
        lines.Children.Add(lineRouting);

        lines.Children.Add(OptionLabel("ToolOptionsColor"));
        lines.Children.Add(ColorOption("DrawingSettings.ColorHex"));
        lines.Children.Add(OptionLabel("ToolOptionsThickness"));
        lines.Children.Add(ThicknessSlider(10, 1));
        lines.Children.Add(OptionValue("DrawingSettings.Thickness", "{0:F0}"));

        // Eraser
        var eraser = Named(new StackPanel { Classes = { "group" }, Margin = new Thickness(8, 0, 8, 0) }, "EraserOptions");
        eraser.Bind(IsVisibleProperty, new ReflectionBinding("IsEraserToolActive"));
        options.Children.Add(eraser);

        var deleteElements = Named(new CheckBox(), "DeleteElementsOption");
        BindResource(deleteElements, ContentControl.ContentProperty, "ToolEraser");
        deleteElements.Bind(ToggleButton.IsCheckedProperty, new ReflectionBinding("EraserDeletesElements") { Mode = BindingMode.TwoWay });
        eraser.Children.Add(deleteElements);

        eraser.Children.Add(OptionLabel("ToolOptionsThickness"));
        eraser.Children.Add(ThicknessSlider(10, 1));
        eraser.Children.Add(OptionValue("DrawingSettings.Thickness", "{0:F0}"));

        // Teleprompter
        var teleprompter = Named(new StackPanel { Classes = { "group" } }, "TeleprompterOptions");
        teleprompter.Bind(IsVisibleProperty, new ReflectionBinding("IsTeleprompterToolActive"));
        teleprompter.Bind(IsEnabledProperty, new ReflectionBinding("IsEditingEnabled"));
        options.Children.Add(teleprompter);

        var playbackButton = new Button { Classes = { "icon" } };
        playbackButton.Click += OnTeleprompterPlaybackClick;
        playbackButton.Bind(IsEnabledProperty, new ReflectionBinding("Teleprompter.HasScript"));
        BindResource(playbackButton, ToolTip.TipProperty, "KioskTeleprompterPlayPause");
        BindResource(playbackButton, AutomationProperties.NameProperty, "KioskTeleprompterPlayPause");
        var playbackIcons = new Grid();
        var playIcon = new MaterialIcon { Kind = MaterialIconKind.Play };
        playIcon.Bind(IsVisibleProperty, new ReflectionBinding("!Teleprompter.GlobalTeleprompter.IsPlaying"));
        playbackIcons.Children.Add(playIcon);
        var pauseIcon = new MaterialIcon { Kind = MaterialIconKind.Pause };
        pauseIcon.Bind(IsVisibleProperty, new ReflectionBinding("Teleprompter.GlobalTeleprompter.IsPlaying"));
        playbackIcons.Children.Add(pauseIcon);
        playbackButton.Content = playbackIcons;
        teleprompter.Children.Add(playbackButton);

        var resetButton = new Button { Classes = { "icon" }, Content = new MaterialIcon { Kind = MaterialIconKind.SkipPrevious } };
        resetButton.Click += OnTeleprompterResetClick;
        resetButton.Bind(IsEnabledProperty, new ReflectionBinding("Teleprompter.HasScript"));
        BindResource(resetButton, ToolTip.TipProperty, "ProjectionTeleprompterReset");
        BindResource(resetButton, AutomationProperties.NameProperty, "ProjectionTeleprompterReset");
        teleprompter.Children.Add(resetButton);

        var speedLabel = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        BindResource(speedLabel, TextBlock.TextProperty, "TeleprompterScrollSpeed");
        teleprompter.Children.Add(speedLabel);

        var speedSlider = new Slider
        {
            Width = 100,
            Minimum = 0.1,
            Maximum = 5,
            TickFrequency = 0.1,
            IsSnapToTickEnabled = true
        };
        speedSlider.Bind(RangeBase.ValueProperty, new ReflectionBinding("Teleprompter.GlobalTeleprompter.ScrollSpeed"));
        SliderReset.SetDefaultValue(speedSlider, 1d);
        BindResource(speedSlider, AutomationProperties.NameProperty, "TeleprompterScrollSpeed");
        teleprompter.Children.Add(speedSlider);

        teleprompter.Children.Add(OptionValue("Teleprompter.GlobalTeleprompter.ScrollSpeed", "{0:0.0}×"));

        var scenariosButton = new Button { Classes = { "ghost" } };
        scenariosButton.Click += OnTeleprompterScenariosClick;
        BindResource(scenariosButton, ContentControl.ContentProperty, "KioskScenarioPoolTitle");
        teleprompter.Children.Add(scenariosButton);

        // Speaker silhouette
        var silhouette = Named(new StackPanel { Classes = { "group" }, Margin = new Thickness(8, 0, 8, 0) }, "SilhouetteOptions");
        silhouette.Bind(IsVisibleProperty, new ReflectionBinding("IsSilhouetteToolActive"));
        silhouette.Bind(IsEnabledProperty, new ReflectionBinding("SpeakerGuide.HasScene"));
        options.Children.Add(silhouette);

        var position = Named(new ComboBox { Width = 160 }, "SilhouettePosition");
        position.Bind(SelectingItemsControl.SelectedValueProperty, new ReflectionBinding("SpeakerGuide.Position") { Mode = BindingMode.TwoWay });
        position.SelectedValueBinding = new ReflectionBinding("Tag");
        BindResource(position, ComboBox.PlaceholderTextProperty, "SceneSpeakerCustom");
        BindResource(position, ToolTip.TipProperty, "SpeakerGuide_Tooltip");
        BindResource(position, AutomationProperties.NameProperty, "SceneSpeakerTitle");
        position.Items.Add(Item("SpeakerGuide_Left", SpeakerGuidePosition.Left));
        position.Items.Add(Item("SpeakerGuide_Center", SpeakerGuidePosition.Center));
        position.Items.Add(Item("SpeakerGuide_Right", SpeakerGuidePosition.Right));
        position.Items.Add(Item("SilhouetteHide", SpeakerGuidePosition.None));
        silhouette.Children.Add(position);

        var hideFullscreen = new CheckBox();
        BindResource(hideFullscreen, ContentControl.ContentProperty, "SceneSpeakerHideFullscreen");
        hideFullscreen.Bind(ToggleButton.IsCheckedProperty, new ReflectionBinding("SpeakerGuide.HideInFullscreen") { Mode = BindingMode.TwoWay });
        silhouette.Children.Add(hideFullscreen);

        var silhouetteColorLabel = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        BindResource(silhouetteColorLabel, TextBlock.TextProperty, "ToolOptionsColor");
        silhouette.Children.Add(silhouetteColorLabel);

        var silhouetteColor = ColorOption("SpeakerGuide.ColorHex");
        BindResource(silhouetteColor, ToolTip.TipProperty, "ToolOptionsColor");
        silhouette.Children.Add(silhouetteColor);

        var inversion = new CheckBox();
        BindResource(inversion, ContentControl.ContentProperty, "SceneSpeakerInversion");
        inversion.Bind(ToggleButton.IsCheckedProperty, new ReflectionBinding("SpeakerGuide.IsInverted") { Mode = BindingMode.TwoWay });
        silhouette.Children.Add(inversion);

        var applyAll = new Button { Classes = { "ghost", "Small" }, BorderThickness = new Thickness(0) };
        BindResource(applyAll, ContentControl.ContentProperty, "SceneSpeakerApplyAll");
        applyAll.Bind(Button.CommandProperty, new ReflectionBinding("SpeakerGuide.ApplyToAllCommand"));
        silhouette.Children.Add(applyAll);

        var applyColorAll = new Button { Classes = { "ghost", "Small" }, BorderThickness = new Thickness(0) };
        BindResource(applyColorAll, ContentControl.ContentProperty, "SceneSpeakerApplyColorAll");
        applyColorAll.Bind(Button.CommandProperty, new ReflectionBinding("SpeakerGuide.ApplyColorToAllCommand"));
        silhouette.Children.Add(applyColorAll);

        // All settings
        var allSettingsButton = Named(new Button
        {
            Classes = { "icon" },
            BorderThickness = new Thickness(0),
            IsVisible = false,
            VerticalAlignment = VerticalAlignment.Stretch,
            Margin = new Thickness(0),
            Content = new MaterialIcon
            {
                Kind = MaterialIconKind.Tune,
                Width = 18,
                Height = 18,
                VerticalAlignment = VerticalAlignment.Center
            }
        }, "AllSettingsButton");
        Grid.SetColumn(allSettingsButton, 1);
        BindResource(allSettingsButton, ToolTip.TipProperty, "ToolOptionsAllSettings");
        BindResource(allSettingsButton, AutomationProperties.NameProperty, "ToolOptionsAllSettings");
        allSettingsButton.Click += OnAllSettingsClick;
        root.Children.Add(allSettingsButton);

        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    private static void BindResource(Control target, AvaloniaProperty property, string key)
    {
        // The resource observable re-evaluates the key from the control's place in the tree, so
        // text follows resource changes.
        target.Bind(property, target.GetResourceObservable(key));
    }

    private static TextBlock OptionLabel(string key)
    {
        var label = new TextBlock { Classes = { "option-label" } };
        BindResource(label, TextBlock.TextProperty, key);
        return label;
    }

    private static TextBlock OptionValue(string path, string format)
    {
        var value = new TextBlock { Classes = { "option-value" } };
        // With "{0:F0}", a thickness of 12.6 displays as "13".
        value.Bind(TextBlock.TextProperty, new ReflectionBinding(path) { StringFormat = format });
        return value;
    }

    private static ColorPicker ColorOption(string path)
    {
        var picker = new ColorPicker();
        // Two-way, so a picked color is written back to the path through the ColorHex converter.
        picker.Bind(ColorView.ColorProperty, new ReflectionBinding(path)
        {
            Mode = BindingMode.TwoWay,
            Converter = DomainConverters.ColorHex
        });
        return picker;
    }

    /// <summary>
    /// Every thickness slider binds the same DrawingSettings.Thickness. Shapes pass minimum 0 to
    /// allow no outline, while other tools pass 1.
    /// </summary>
    private static Slider ThicknessSlider(double defaultValue, double minimum)
    {
        var slider = new Slider();
        SliderReset.SetDefaultValue(slider, defaultValue);
        slider.Bind(RangeBase.ValueProperty, new ReflectionBinding("DrawingSettings.Thickness") { Mode = BindingMode.TwoWay });
        slider.Minimum = minimum;
        slider.Maximum = 50;
        slider.TickFrequency = 1;
        slider.IsSnapToTickEnabled = true;
        return slider;
    }

    private static ComboBoxItem Item(string key, object tag)
    {
        var item = new ComboBoxItem();
        BindResource(item, ContentControl.ContentProperty, key);
        // The combo's SelectedValueBinding reads Tag, so picking the Ellipse item writes
        // GeometricShapeKind.Ellipse to the bound setting.
        item.Tag = tag;
        return item;
    }
}
