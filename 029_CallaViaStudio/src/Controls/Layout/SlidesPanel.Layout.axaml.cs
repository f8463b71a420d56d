/*
 * Builds the slides panel in code: class-keyed styles for current, selected, drop-target and
 * multi-selected slides, a multi-select list bound to Project.Scenes with a context menu, and a
 * two-button toolbar.
 */
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using Material.Icons;
using Material.Icons.Avalonia;
using CallaVia.Studio.Core;
using CallaVia.Studio.Domain.Project;
using Scene = CallaVia.Studio.Domain.Project.Scene;
using System.Runtime.Versioning;
using CallaVia.Studio.Localization;
using CallaVia.Studio.Services;

namespace CallaVia.Studio.Controls.Layout;

public partial class SlidesPanel
{
    internal Border SlidesPanelFrame;
    internal ListBox SlidesList;
    /// <summary>
    /// Starts hidden and ignores hits; it shares the list's grid cell, so it draws over the slides.
    /// </summary>
    internal Border DropIndicator;
    internal Button NewSlideButton;
    internal Button DeleteSlideButton;

    /// <summary>
    /// The name scope is attached and completed only after every named control is registered.
    /// </summary>
    private void InitializeComponent()
    {
        var nameScope = new NameScope();

        Name = "SlidesPanelRoot";
        nameScope.Register("SlidesPanelRoot", this);

        Styles.Add(new Style(x => x.OfType<ListBox>().Class("slides-list"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                new Setter(ScrollViewer.HorizontalScrollBarVisibilityProperty, ScrollBarVisibility.Disabled),
                new Setter(ScrollViewer.VerticalScrollBarVisibilityProperty, ScrollBarVisibility.Auto),
            }
        });

        Styles.Add(new Style(x => x.OfType<ListBox>().Class("slides-list").Descendant().OfType<ListBoxItem>())
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 0, 6)),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch),
                new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Stretch),
                new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
                new Setter(TemplatedControl.TemplateProperty, new FuncControlTemplate<ListBoxItem>(BuildSlideItemContainer)),
            }
        });

        Styles.Add(new Style(x => x.OfType<Border>().Class("slide-card"))
        {
            Setters =
            {
                new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("BorderColor")),
                new Setter(Border.BorderThicknessProperty, new Thickness(1)),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(0)),
                new Setter(Border.BackgroundProperty, new DynamicResourceExtension("CardBackgroundColor")),
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
                new Setter(Layoutable.MinHeightProperty, 58d),
                new Setter(Visual.ClipToBoundsProperty, true),
            }
        });

        Styles.Add(new Style(x => x.OfType<ListBoxItem>().Class(":pointerover").Descendant().OfType<Border>().Class("slide-card"))
        {
            Setters =
            {
                new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("MutedColor")),
            }
        });

        Styles.Add(new Style(x => x.OfType<ListBoxItem>().Class(":selected").Descendant().OfType<Border>().Class("slide-card"))
        {
            Setters =
            {
                new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("MutedColor")),
            }
        });

        Styles.Add(new Style(x => x.OfType<Border>().Class("slide-selection-overlay"))
        {
            Setters =
            {
                new Setter(Visual.IsVisibleProperty, false),
            }
        });

        Styles.Add(new Style(x => x.OfType<ListBox>().Class("multi-slide-selection").Descendant().OfType<ListBoxItem>().Class(":selected").Descendant().OfType<Border>().Class("slide-selection-overlay"))
        {
            Setters =
            {
                new Setter(Visual.IsVisibleProperty, true),
            }
        });

        Styles.Add(new Style(x => x.OfType<ListBoxItem>().Class("current-slide").Descendant().OfType<Border>().Class("slide-card"))
        {
            Setters =
            {
                new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("PrimaryColor")),
                new Setter(Border.BorderThicknessProperty, new Thickness(1)),
            }
        });

        Styles.Add(new Style(x => x.OfType<Border>().Class("slide-badge"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, new DynamicResourceExtension("GhostColor")),
            }
        });

        Styles.Add(new Style(x => x.OfType<Border>().Class("slide-badge").Descendant().OfType<TextBlock>())
        {
            Setters =
            {
                new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("MutedColor")),
            }
        });

        Styles.Add(new Style(x => x.OfType<Border>().Class("slide-badge").Descendant().OfType<SlideNumberBadge>())
        {
            Setters =
            {
                new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("MutedColor")),
            }
        });

        Styles.Add(new Style(x => x.OfType<ListBoxItem>().Class("current-slide").Descendant().OfType<Border>().Class("slide-badge"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, new DynamicResourceExtension("PrimaryColor")),
            }
        });

        Styles.Add(new Style(x => x.OfType<ListBoxItem>().Class("current-slide").Descendant().OfType<Border>().Class("slide-badge").Descendant().OfType<TextBlock>())
        {
            Setters =
            {
                new Setter(TextBlock.ForegroundProperty, Brushes.Black),
            }
        });

        Styles.Add(new Style(x => x.OfType<ListBoxItem>().Class("current-slide").Descendant().OfType<Border>().Class("slide-badge").Descendant().OfType<SlideNumberBadge>())
        {
            Setters =
            {
                new Setter(TextBlock.ForegroundProperty, Brushes.Black),
            }
        });

        Styles.Add(new Style(x => x.OfType<ListBoxItem>().Class("element-drop-target").Descendant().OfType<Border>().Class("slide-card"))
        {
            Setters =
            {
                new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("PrimaryColor")),
                new Setter(Border.BorderThicknessProperty, new Thickness(2)),
                new Setter(Border.BackgroundProperty, new DynamicResourceExtension("PrimaryColor10")),
            }
        });

        Styles.Add(new Style(x => x.OfType<Border>().Class("slide-thumbnail-clip"))
        {
            Setters =
            {
                new Setter(Border.CornerRadiusProperty, new CornerRadius(0)),
                new Setter(Visual.ClipToBoundsProperty, true),
            }
        });

        SlidesPanelFrame = new Border
        {
            Name = "SlidesPanelFrame",
            BorderThickness = new Thickness(0),
        };
        nameScope.Register("SlidesPanelFrame", SlidesPanelFrame);
        SlidesPanelFrame[!Border.BackgroundProperty] = new DynamicResourceExtension("CardBackgroundColor");
        SlidesPanelFrame[!Border.BorderBrushProperty] = new DynamicResourceExtension("BorderColor");
        SlidesPanelFrame[!Visual.IsVisibleProperty] = new Binding("IsSlidesPanelVisible");
        Content = SlidesPanelFrame;

        var layoutGrid = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*"),
        };
        SlidesPanelFrame.Child = layoutGrid;

        var listHost = new Grid();
        Grid.SetRow(listHost, 1);
        layoutGrid.Children.Add(listHost);

        SlidesList = new ListBox
        {
            Name = "SlidesList",
            Focusable = true,
            Padding = new Thickness(8),
            SelectionMode = SelectionMode.Multiple,
        };
        nameScope.Register("SlidesList", SlidesList);
        SlidesList.Classes.Add("slides-list");
        SlidesList[!ItemsControl.ItemsSourceProperty] = new Binding("Project.Scenes");
        listHost.Children.Add(SlidesList);

        var contextMenu = new ContextMenu();
        SlidesList.ContextMenu = contextMenu;

        var newSlideItem = new MenuItem
        {
            Icon = new MaterialIcon { Kind = MaterialIconKind.Plus },
        };
        newSlideItem[!MenuItem.HeaderProperty] = new DynamicResourceExtension("NewSlide");
        newSlideItem[!MenuItem.CommandProperty] = new Binding("Project.CreateSlideCommand");
        contextMenu.Items.Add(newSlideItem);

        var pasteItem = new MenuItem
        {
            Icon = new MaterialIcon { Kind = MaterialIconKind.ContentPaste },
        };
        pasteItem[!MenuItem.HeaderProperty] = new DynamicResourceExtension("SlideMenuPaste");
        pasteItem[!MenuItem.CommandProperty] = new Binding("Project.PasteSlideCommand");
        contextMenu.Items.Add(pasteItem);

        contextMenu.Items.Add(new Separator());

        var selectAllItem = new MenuItem
        {
            Icon = new MaterialIcon { Kind = MaterialIconKind.SelectAll },
        };
        selectAllItem[!MenuItem.HeaderProperty] = new DynamicResourceExtension("SlideMenuSelectAll");
        selectAllItem.Click += OnSelectAllSlides;
        contextMenu.Items.Add(selectAllItem);

        SlidesList.ItemsPanel = new FuncTemplate<Panel>(BuildSlidesItemsPanel);
        SlidesList.ItemTemplate = new FuncDataTemplate<Scene>((_, nameScope) => BuildSlideCard(nameScope));

        DropIndicator = new Border
        {
            Name = "DropIndicator",
            Height = 2,
            Margin = new Thickness(8, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Top,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            IsHitTestVisible = false,
            IsVisible = false,
        };
        nameScope.Register("DropIndicator", DropIndicator);
        DropIndicator[!Border.BackgroundProperty] = new DynamicResourceExtension("PrimaryColor");
        listHost.Children.Add(DropIndicator);

        var toolbarBorder = new Border
        {
            Height = 35,
            BorderThickness = new Thickness(0, 0, 0, 1),
        };
        Grid.SetRow(toolbarBorder, 0);
        toolbarBorder[!Border.BorderBrushProperty] = new DynamicResourceExtension("BorderColor");
        layoutGrid.Children.Add(toolbarBorder);

        var toolbarGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,*"),
        };
        toolbarBorder.Child = toolbarGrid;

        NewSlideButton = new Button
        {
            Name = "NewSlideButton",
            MinHeight = 0,
            VerticalAlignment = VerticalAlignment.Stretch,
            Padding = new Thickness(10, 0, 10, 0),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
        };
        nameScope.Register("NewSlideButton", NewSlideButton);
        NewSlideButton[!Button.CommandProperty] = new Binding("Project.CreateSlideCommand");
        NewSlideButton[!ToolTip.TipProperty] = new DynamicResourceExtension("NewSlide");
        NewSlideButton[!AutomationProperties.NameProperty] = new DynamicResourceExtension("NewSlide");
        var newSlideIcon = new MaterialIcon
        {
            Kind = MaterialIconKind.Plus,
            Width = 16,
            Height = 16,
        };
        newSlideIcon[!TemplatedControl.ForegroundProperty] = new DynamicResourceExtension("ForegroundColor");
        NewSlideButton.Content = newSlideIcon;
        toolbarGrid.Children.Add(NewSlideButton);

        DeleteSlideButton = new Button
        {
            Name = "DeleteSlideButton",
            Background = Brushes.Transparent,
            MinHeight = 0,
            VerticalAlignment = VerticalAlignment.Stretch,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Padding = new Thickness(4, 0, 4, 0),
            BorderThickness = new Thickness(0),
            Content = new MaterialIcon
            {
                Kind = MaterialIconKind.TrashCanOutline,
                Width = 16,
                Height = 16,
            },
        };
        nameScope.Register("DeleteSlideButton", DeleteSlideButton);
        Grid.SetColumn(DeleteSlideButton, 1);
        DeleteSlideButton[!Button.CommandProperty] = new Binding("Project.DeleteSelectedSlidesCommand");
        DeleteSlideButton[!ToolTip.TipProperty] = new DynamicResourceExtension("SlideMenuDeleteSelected");
        DeleteSlideButton[!AutomationProperties.NameProperty] = new DynamicResourceExtension("DeleteSlide");
        toolbarGrid.Children.Add(DeleteSlideButton);

        var toolbarDivider = new Border
        {
            Width = 1,
            HorizontalAlignment = HorizontalAlignment.Center,
            Opacity = 0.5,
            IsHitTestVisible = false,
        };
        Grid.SetColumnSpan(toolbarDivider, 2);
        toolbarDivider[!Border.BackgroundProperty] = new DynamicResourceExtension("BorderColor");
        toolbarGrid.Children.Add(toolbarDivider);

        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }
}
